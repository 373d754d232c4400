namespace iDeal.Api.Common
{
    /// <summary>
    /// The IdealResult Class
    /// </summary>
    public class IdealResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether succeeded.
        /// </summary>
        /// <value>
        ///   <c>true</c> if succeeded; otherwise, <c>false</c>.
        /// </value>
        public bool Succeeded { get; set; }

        /// <summary>
        /// Gets or sets the errors.
        /// </summary>
        /// <value>
        /// The errors.
        /// </value>
        public IEnumerable<IdealErrorResponse> Errors { get; set; }
    }
}
