// Stand-in for the host program's datasource SDK: the exceptions a datasource throws on a refused login.
using System;

namespace BravaLor.Datasources.RUS2015.Exceptions
{
    public class AuthenticationFailedException : Exception
    {
        public AuthenticationFailedException(string Message) : base(Message) { }
    }

    public class AuthorizationFailedException : Exception
    {
        public AuthorizationFailedException(string Message) : base(Message) { }
    }
}
