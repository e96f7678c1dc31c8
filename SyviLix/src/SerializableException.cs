/*
 * Holds an exception's text in a settable string property.
 */
namespace SyviLix
{
    public class SerializableException
    {
        public string ExceptionAsString { get; set; }

        public SerializableException()
        {
        }
    }
}
