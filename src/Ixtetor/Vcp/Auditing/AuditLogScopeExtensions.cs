/*
 * Null-tolerant helpers that add a comment to, or run an update on, a scope's audit log, doing
 * nothing when there is no scope.
 */
using System;

namespace Ixtetor.Vcp.Auditing
{
    public static class AuditLogScopeExtensions
    {
        public static void AddComment(this IAuditLogScope auditLogScope, string comment)
        {
            // A null scope short-circuits the whole chain, so the call does nothing.
            auditLogScope?.Log.Comments.Add(comment);
        }

        public static void UpdateLog(this IAuditLogScope auditLogScope, Action<AuditLogInfo> action)
        {
            // Skips silently when either the scope or the action is null.
            if (auditLogScope != null && action != null)
            {
                action(auditLogScope.Log);
            }
        }
    }
}
