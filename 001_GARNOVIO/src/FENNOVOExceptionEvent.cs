/*
 * A value type carrying four strings that describe a caught exception: the class name, method
 * name, message and stack trace, set by field or copied from another instance.
 */
namespace GARNOVIO
{
    public struct FENNOVOExceptionEvent
    {
        public string className;
        public string methodName;
        public string exceptionMessage;
        public string stackTrace;

        public FENNOVOExceptionEvent(string className, string methodName, string exceptionMessage, string stackTrace)
        {
            this.className = className;
            this.methodName = methodName;
            this.exceptionMessage = exceptionMessage;
            this.stackTrace = stackTrace;
        }

        /// <summary>
        /// Copies each field from o one by one, which matches plain struct assignment because both
        /// copy the same four string references.
        /// </summary>
        public FENNOVOExceptionEvent(FENNOVOExceptionEvent o)
        {
            this.className = o.className;
            this.methodName = o.methodName;
            this.exceptionMessage = o.exceptionMessage;
            this.stackTrace = o.stackTrace;
        }
    }
}
