namespace iDeal.Api.Common
{
    /// <summary>
    /// The OperationResult Class
    /// </summary>
    public class OperationResult
    {
        /// <summary>
        /// Success
        /// </summary>
        public bool Success { get; private set; }

        /// <summary>
        /// StatusCode
        /// </summary>
        public int StatusCode { get; private set; }

        /// <summary>
        /// Error
        /// </summary>
        public IdealErrorResponse Error { get; private set; }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>
        /// The data.
        /// </value>
        public string? Data { get; set; }

        /// <summary>
        /// Method to respond successful operation
        /// </summary>
        public static OperationResult Successful()
        {
            // Success always reports 200 with Error and Data left null. Error can only be set
            // through Failed.
            return new OperationResult { Success = true, StatusCode = 200 };
        }

        /// <summary>
        /// Method to respond successful operation
        /// </summary>
        public static OperationResult Successful(string data)
        {
            return new OperationResult { Success = true, StatusCode = 200, Data = data };
        }

        /// <summary>
        /// Method to respond failed operation
        /// </summary>
        public static OperationResult Failed(int statusCode, string errorSource, string errorMessage)
        {
            // The status code is copied into the error's ErrorCode, so both always match. Success
            // is false for any code passed in, even 200.
            return new OperationResult
            {
                Success = false,
                StatusCode = statusCode,
                Error = new IdealErrorResponse(
                    statusCode,
                    errorSource,
                    errorMessage
                )
            };
        }
    }
}
