/*
 * Carries an outcome as three flags, a Method value, title and message.
 */
namespace Nova {
    internal class ConnectResult {
        public bool Success;
        public bool Partial;
        public bool Cancelled;
        public Method Method;
        public string Title;
        public string Message;
    }
}
