namespace iDeal.Api.Common
{
    /// <summary>
    /// The IdealErrorResponse Class
    /// </summary>
    public class IdealErrorResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IdealErrorResponse" /> class.
        /// </summary>
        public IdealErrorResponse()
        {
            // Both strings start empty rather than null, and ErrorCode stays 0.
            ErrorSource = string.Empty;
            ErrorMessage = string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IdealErrorResponse" /> class.
        /// </summary>
        /// <param name="errorCode">The Error Code.</param>
        /// <param name="errorSource">The Error Source.</param>
        /// <param name="errorMessage">The Error Message.</param>
        public IdealErrorResponse(int errorCode, string errorSource, string errorMessage)
        {
            // Values are stored as given, so a null source or message stays null.
            ErrorCode = errorCode;
            ErrorSource = errorSource;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Gets or sets the error code.
        /// </summary>
        /// <value>
        /// The error code.
        /// </value>
        public int ErrorCode { get; set; }

        /// <summary>
        /// Gets or sets the error source.
        /// </summary>
        /// <value>
        /// The error source.
        /// </value>
        public string ErrorSource { get; set; }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        /// <value>
        /// The error message.
        /// </value>
        public string ErrorMessage { get; set; }
    }
}
