/*
 * Message-only exception; AddRoute throws it when route creation fails.
 */
using System;

namespace LanriNia.Common;

internal class UserException : Exception
{
    public UserException(string message) : base(message)
    {
    }
}
