using System;

namespace zenvaLix.Services
{
    // Thrown when Global can't be built from the settings and the database
    class InstanceException : Exception
    {
        public InstanceException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
