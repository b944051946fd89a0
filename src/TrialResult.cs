/*
 * Carries a DiscordCheck, an integer error code and a fatal error text.
 */
namespace Nova {
    internal class TrialResult {
        public DiscordCheck Check;
        public int ErrorCode;
        public string FatalError;
    }
}
