/*
 * Represents the three-way outcome of an HMAC check: succeeded, failed with an error, or null when
 * no HMAC value could be read.
 */
namespace EvreVex.Vcp.Security.Hmac
{
    public class HmacValidationResult
    {
        /// <summary>
        /// Success is inferred from the error text: a null or blank error means success, and any
        /// other text means failure.
        /// </summary>
        public HmacValidationResult(string error) : this(string.IsNullOrWhiteSpace(error), error)
        {
        }

        public HmacValidationResult(bool? success, string error)
        {
            Success = success;
            Error = error;
        }

        public bool? Success { get; }
        public string Error { get; }

        public bool IsNull()
        {
            return Success == null;
        }

        /// <summary>
        /// The null state counts as not successful here, so telling an unreadable header apart from
        /// a failure needs IsNull first.
        /// </summary>
        public bool IsSuccess()
        {
            return Success ?? false;
        }

        public static HmacValidationResult Failed(string error)
        {
            return new HmacValidationResult(false, error);
        }

        public static HmacValidationResult Succeed()
        {
            return new HmacValidationResult(true, null);
        }

        /// <summary>
        /// Shared instance for the unparsed case, with both Success and Error null.
        /// </summary>
        public static readonly HmacValidationResult Null = new HmacValidationResult(null, null);
    }
}
