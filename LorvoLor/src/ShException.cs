using System;
using System.IO;

namespace LorvoLor
{
    // The exceptions ImageConvert throws. Each derives from the framework exception of the same
    // meaning; the number given to a constructor is the error code, kept as HResult (callers test,
    // for example, HResult == 100601 for a wrong reference password).

    public class ShArgumentException : ArgumentException
    {
        public ShArgumentException(string message, string paramName, int code) : base(message, paramName)
        {
            HResult = code;
        }
        public ShArgumentException(string message, int code) : base(message)
        {
            HResult = code;
        }
    }

    public class ShArgumentNullException : ArgumentNullException
    {
        public ShArgumentNullException(string message, string paramName, int code) : base(paramName, message)
        {
            HResult = code;
        }
        public ShArgumentNullException(string message, int code) : base(null, message)
        {
            HResult = code;
        }
    }

    public class ShArgumentOutOfRangeException : ArgumentOutOfRangeException
    {
        public ShArgumentOutOfRangeException(string message, string paramName, int code) : base(paramName, message)
        {
            HResult = code;
        }
        public ShArgumentOutOfRangeException(string message, int code) : base(null, message)
        {
            HResult = code;
        }
    }

    public class ShFileNotFoundException : FileNotFoundException
    {
        public ShFileNotFoundException(string message, int code) : base(message)
        {
            HResult = code;
        }
    }

    public class ShPathTooLongException : PathTooLongException
    {
        public ShPathTooLongException(string message, int code) : base(message)
        {
            HResult = code;
        }
    }

    public class ShUnauthorizedAccessException : UnauthorizedAccessException
    {
        public ShUnauthorizedAccessException(string message, int code) : base(message)
        {
            HResult = code;
        }
    }

    public class ShOtherException : Exception
    {
        public ShOtherException(string message, int code) : base(message)
        {
            HResult = code;
        }
    }

    /// <summary>A page number outside 1..page count, or an empty page list.</summary>
    public class ShPageNumberOutOfRangeException : ArgumentOutOfRangeException
    {
        public ShPageNumberOutOfRangeException() : base(null, "The page number is out of range.")
        {
        }
    }

    /// <summary>A dpi of 0 or less.</summary>
    public class ShDPIOutOfRangeException : ArgumentOutOfRangeException
    {
        public ShDPIOutOfRangeException() : base(null, "The dpi must be over 0.")
        {
        }
    }

    /// <summary>An OutSize that is neither positive nor (-1,-1).</summary>
    public class ShOutputSizeOutOfRangeException : ArgumentOutOfRangeException
    {
        public ShOutputSizeOutOfRangeException() : base(null, "The output size is out of range.")
        {
        }
    }

    /// <summary>A required parameter object is null.</summary>
    public class SHParameterNullException : ArgumentNullException
    {
        public SHParameterNullException() : base(null, "The parameter is null.")
        {
        }
    }
}
