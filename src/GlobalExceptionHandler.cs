/*
 * Turns an unhandled request exception into a JSON error body carrying a status code and a
 * localized message. TryHandleAsync picks the status from the exception type, logs the failure,
 * resolves the caller's language, and looks up a message in ResourceModel using the exception's
 * Message as the key. If that lookup yields nothing usable, it falls back to GetDefaultMessage for
 * the chosen status.
 */
using iDeal.Api.Common.Exceptions;
using iDeal.Api.Models;
using Microsoft.AspNetCore.Diagnostics;
using Serilog;

namespace iDeal.Api
{
    public class GlobalExceptionHandler : IExceptionHandler
    {
        private readonly ILogger _logger;
        public GlobalExceptionHandler(ILogger logger)
        {
            // ForContext tags every event from this logger with this type as its source context.
            _logger = logger.ForContext(typeof(GlobalExceptionHandler));
        }
        /// <summary>
        /// Returns true on every path, so the exception always counts as handled. When no
        /// IExceptionHandlerFeature is present, only the content type is set and no body is
        /// written.
        /// </summary>
        public async ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception, CancellationToken cancellationToken)
        {
            httpContext.Response.ContentType = "application/json";

            var contextFeature = httpContext.Features.Get<IExceptionHandlerFeature>();
            if (contextFeature != null)
            {
                // NotFoundException maps to 404 and every other type maps to 500. The status must
                // be set here, before it is read back for ErrorCode and for the default message.
                httpContext.Response.StatusCode = contextFeature.Error switch
                {
                    NotFoundException => StatusCodes.Status404NotFound,

                    _ => StatusCodes.Status500InternalServerError
                };

                _logger.Error("Exception encountered: {ExceptionType} - {Message} - StackTrace: {StackTrace}",
                    exception.GetType().Name,
                    exception.Message,
                    exception.StackTrace);

                // A "language" request header wins. Otherwise the user's "DefaultLanguage" claim
                // is used, and otherwise "en-US".
                var language = httpContext.Request.Headers["language"].FirstOrDefault()
                    ?? httpContext.User.Claims.FirstOrDefault(c => c.Type == "DefaultLanguage")?.Value
                    ?? "en-US";

                _logger.Debug("Language detected for error handling: {Language}", language);

                var resource = new ResourceModel(language);
                // The exception's message text is used as the resource lookup key.
                var errorId = contextFeature.Error.Message;
                var message = resource.GetResourceMessage(errorId);
                // Null, empty and whitespace results all fall back, e.g. an unknown key on a 404
                // gives "Resource not found.".
                if (string.IsNullOrWhiteSpace(message))
                {
                    message = GetDefaultMessage(httpContext.Response.StatusCode);
                }

                _logger.Debug("Fetched localized error message for ErrorId: {ErrorId} - Message: {ErrorMessage}", errorId, message);

                await httpContext.Response.WriteAsJsonAsync(new ErrorDetailsModel()
                {
                    ErrorCode = httpContext.Response.StatusCode,
                    ErrorMessage = message
                });
            }

            return true;
        }

        /// <summary>
        /// Maps a status code to fixed English text, and any unlisted code gets the generic
        /// message.
        /// </summary>
        private string GetDefaultMessage(int statusCode) => statusCode switch
        {
            StatusCodes.Status400BadRequest => "Bad request. Please check the input provided.",
            StatusCodes.Status401Unauthorized => "Unauthorized access. Please login again.",
            StatusCodes.Status403Forbidden => "Forbidden. You do not have permission to access this resource.",
            StatusCodes.Status404NotFound => "Resource not found.",
            StatusCodes.Status408RequestTimeout => "Request timeout. Please try again.",
            StatusCodes.Status409Conflict => "Conflict occurred while processing the request.",
            StatusCodes.Status422UnprocessableEntity => "Unprocessable entity. Validation failed.",
            StatusCodes.Status429TooManyRequests => "Too many requests. Please try again later.",
            StatusCodes.Status500InternalServerError => "An internal server error occurred.",
            StatusCodes.Status502BadGateway => "Bad gateway. Invalid response from upstream server.",
            StatusCodes.Status503ServiceUnavailable => "Service unavailable. Please try again later.",
            StatusCodes.Status504GatewayTimeout => "Gateway timeout. Server took too long to respond.",
            _ => "An unexpected error occurred."
        };


    }
}
