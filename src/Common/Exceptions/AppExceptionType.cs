/*
 * Declares two abstract exception bases that group the concrete not-found and bad-request
 * exceptions and pass the key through as the message.
 */
namespace iDeal.Api.Common.Exceptions
{
    [Serializable]
    public abstract class NotFoundException : Exception
    {
        protected NotFoundException(string key)
            : base(key)
        {
        }
    }

    [Serializable]
    public abstract class BadRequestException : Exception
    {
        protected BadRequestException(string key)
            : base(key)
        {
        }
    }

}
