// Stand-in for the Ixtetor.Vcp framework's validation exception, which no registry serves.
using System.ComponentModel.DataAnnotations;

namespace Ixtetor.Vcp.Validation;

public class VcpValidationException(IList<ValidationResult> validationErrors)
    : Exception("Validation failed: " + string.Join(" ", validationErrors.Select(e => e.ErrorMessage)))
{
    public IList<ValidationResult> ValidationErrors { get; } = validationErrors;
}
