/*
 * An exception that carries a settable ErrorCode; its message stays the default one.
 */
using System;

namespace BelnoFen.GameEngine.Common.Exceptions
{
    public class GameException : Exception
    {
        public GameException(ErrorCode errorCode)
        {
            ErrorCode = errorCode;
        }

        public ErrorCode ErrorCode { get; set; }
    }
}
