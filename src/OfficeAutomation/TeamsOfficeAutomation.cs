using TypinatorExpansion.Interaction;

namespace TypinatorExpansion.OfficeAutomation
{
    /// <summary>
    /// Communication with the new Microsoft Teams client.
    /// </summary>
    public static class TeamsOfficeAutomation
    {
        /// <summary>
        /// Pause in milliseconds after each KeyDown event by count.
        /// </summary>
        public static void WaitAfterKeydown(int count)
        {
            // Waits a time based on count.
            KeyboardHandler.WaitMillis(count);
        }
    }
}
