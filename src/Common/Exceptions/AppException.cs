namespace iDeal.Api.Common.Exceptions
{
    /// <summary>  
    /// Used for UserNotFound Exception
    /// </summary>  
    [Serializable]
    public sealed class UserNotFoundException : NotFoundException
    {

        /// <summary>
        /// The key becomes the exception Message, so callers pass codes such as EXCP_NULL_VALUE
        /// rather than display text.
        /// </summary>
        public UserNotFoundException(string key)
            : base(key)
        {
        }       

    }

    /// <summary>  
    /// Used for RoleNotFound Exception
    /// </summary>  
    [Serializable]
    public sealed class RoleNotFoundException : NotFoundException
    {

        public RoleNotFoundException(string key)
            : base(key)
        {
        }        

    }
    /// <summary>  
    /// Used for DepartmentNotFound Exception
    /// </summary>  
    [Serializable]
    public sealed class DepNotFoundException : NotFoundException
    {

        public DepNotFoundException(string key)
            : base(key)
        {
        }       

    }

    /// <summary>  
    /// Used for ProviderNotFound Exception
    /// </summary>  
    [Serializable]
    public sealed class ProviderNotFoundException : NotFoundException
    {

        public ProviderNotFoundException(string key)
            : base(key)
        {
        }       

    }
    
    /// <summary>  
    /// Used for ItemNotFound Exception
    /// </summary>  
    [Serializable]
    public sealed class ItemNotFoundException : NotFoundException
    {
        public ItemNotFoundException(string key)
            : base(key)
        {
        }      

    }
    /// <summary>  
    /// Used for NoUsersFound Exception
    /// </summary>  
    [Serializable]
    public sealed class NoUsersFoundException : NotFoundException
    {

        public NoUsersFoundException(string key)
            : base(key)
        {
        }

    }
    /// <summary>  
    /// Used for OptionNotFound Exception
    /// </summary>  
    [Serializable]
    public sealed class OptionNotFoundException : NotFoundException
    {

        public OptionNotFoundException(string key)
            : base(key)
        {
        }

    }
    /// <summary>  
    /// Used for the Multiple matches found Exception
    /// </summary>  
    [Serializable]
    public class MultipleReturnsException : Exception
    {
        /// <summary>
        /// Derives straight from Exception, so a catch for NotFoundException or BadRequestException
        /// will not take it.
        /// </summary>
        public MultipleReturnsException(string key)
            : base(key)
        {
        }


    }
    /// <summary>  
    /// Used for InvalidToken Exception
    /// </summary>  
    [Serializable]
    public sealed class InvalidTokenException : BadRequestException
    {

        /// <summary>
        /// Token problems are grouped under BadRequestException with the other input errors.
        /// </summary>
        public InvalidTokenException(string key)
            : base(key)
        {
        }

    }
    /// <summary>  
    /// Used for RefreshToken Exception
    /// </summary>  
    [Serializable]
    public sealed class RefreshTokenException : BadRequestException
    {

        public RefreshTokenException(string key)
            : base(key)
        {
        }


    }

    /// <summary>  
    /// Used for null value check Exception
    /// </summary>  
    [Serializable]
    public class NullValueException : BadRequestException
    {

        /// <summary>
        /// Not sealed, unlike most BadRequestException types here, so it can be subclassed.
        /// </summary>
        public NullValueException(string key)
            : base(key)
        {
        }


    }

    /// <summary>  
    /// Used for the Functionality which is not Supported
    /// </summary>  
    [Serializable]
    public class NotSupportedException : Exception
    {
        /// <summary>
        /// Inside this namespace this name hides System.NotSupportedException, so unqualified uses
        /// here get this type. It is not a BadRequestException either.
        /// </summary>
        public NotSupportedException(string key)
            : base(key)
        {
        }


    }

    /// <summary>  
    /// Used for the Functionality which is not Implemented
    /// </summary>  
    [Serializable]
    public class NotImplementableException : Exception
    {
        /// <summary>
        /// Derives directly from Exception and belongs to neither the not-found nor the bad-request
        /// group.
        /// </summary>
        public NotImplementableException(string key)
            : base(key)
        {
        }

    }

    /// <summary>  
    /// Used for the Invalid format Exception
    /// </summary>  
    [Serializable]
    public class InvalidFormatException : BadRequestException
    {
        public InvalidFormatException(string key)
            : base(key)
        {
        }


    }


    /// <summary>  
    /// Used for the Database Access Exception
    /// </summary>  
    [Serializable]
    public class DatabaseAccessException : Exception
    {
        /// <summary>
        /// The message gets a prefix. A key of X gives "Database access error: X".
        /// </summary>
        public DatabaseAccessException(string key)
            : base("Database access error: " + key)
        {
        }
    }

    /// <summary>  
    /// Used for the File Access Exception
    /// </summary>  
    [Serializable]
    public class FileAccessException : Exception
    {
        public FileAccessException(string key)
            : base(key)
        {
        }
    }

    /// <summary>  
    /// Used for Token Creation Exception
    /// </summary>  
    [Serializable]
    public sealed class CreateTokenException : BadRequestException
    {

        public CreateTokenException(string key)
            : base(key)
        {
        }


    }


}
