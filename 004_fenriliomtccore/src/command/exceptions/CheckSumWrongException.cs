 /*
  * Exception that only forwards its message to System.Exception and adds no fields.
  */
 using System;

namespace fenrilio.mtc.core.command.exceptions
{
    public class CheckSumWrongException : Exception
    {
        public CheckSumWrongException(String message): base(message) { } 
    }
}
