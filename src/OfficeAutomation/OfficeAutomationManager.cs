/*
 * Routes each editing command to the Office automation classes in a fixed order, Word, then
 * Outlook, then PowerPoint, with OneNote added for Paste only. It returns true as soon as one of
 * them handles the command; false means none did. It also exposes helpers for the partial-deletion
 * bookkeeping kept in GenericOfficeAutomation and for caret moves in Excel's cell editor.
 */
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.OfficeAutomation
{
    public static class OfficeAutomationManager
    {
        private static readonly Log log = new Log();

        /// <summary>
        /// The first handler to return true wins, and later applications are not tried.
        /// </summary>
        public static bool SendRight(int count)
        {
            if (WordOfficeAutomation.SendRight(count))
            {
                return true;
            }

            if (OutlookOfficeAutomation.SendRight(count))
            {
                return true;
            }

            if (PowerpointOfficeAutomation.SendRight(count))
            {
                return true;
            }

            return false;
        }

        public static bool SendLeft(int count)
        {
            if (WordOfficeAutomation.SendLeft(count))
            {
                return true;
            }

            if (OutlookOfficeAutomation.SendLeft(count))
            {
                return true;
            }

            if (PowerpointOfficeAutomation.SendLeft(count))
            {
                return true;
            }

            return false;
        }

        public static bool SendLineJumps(int count)
        {
            if (WordOfficeAutomation.SendLineJumps(count))
            {
                return true;
            }

            if (OutlookOfficeAutomation.SendLineJumps(count))
            {
                return true;
            }

            if (PowerpointOfficeAutomation.SendLineJumps(count))
            {
                return true;
            }

            return false;
        }

        public static bool SendText(string text)
        {
            if (WordOfficeAutomation.SendText(text))
            {
                return true;
            }

            if (OutlookOfficeAutomation.SendText(text))
            {
                return true;
            }

            if (PowerpointOfficeAutomation.SendText(text))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears the shared partial-deletion counter before any handler runs, so
        /// PartiallyDeletedCount read afterwards belongs to this call only.
        /// </summary>
        public static bool SendDelete(int count)
        {
            GenericOfficeAutomation.ResetPartiallyDeleted();

            if (WordOfficeAutomation.SendDelete(count))
            {
                return true;
            }

            if (OutlookOfficeAutomation.SendDelete(count))
            {
                return true;
            }

            if (PowerpointOfficeAutomation.SendDelete(count))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// How much of the count is still left after a deletion that stopped partway.
        /// Returns the full count when no partial deletion was recorded.
        /// </summary>
        public static int RemainingAfterPartialDelete(int count, int partiallyDeleted)
        {
            // A recorded value outside 1 to count-1 is treated as no partial deletion. Example:
            // count 8 with 3 deleted leaves 5; with 0 deleted, or 8 or more, the result is 8.
            if (partiallyDeleted <= 0 || partiallyDeleted >= count)
            {
                return count;
            }
            return count - partiallyDeleted;
        }

        public static bool Paste(bool isBitmap)
        {
            if (WordOfficeAutomation.Paste(isBitmap))
            {
                return true;
            }

            if (OutlookOfficeAutomation.Paste(isBitmap))
            {
                return true;
            }

            if (PowerpointOfficeAutomation.Paste(isBitmap))
            {
                return true;
            }

            // OneNote is tried last and handles only bitmap pastes while it is the active
            // application.
            if (OneNoteOfficeAutomation.Paste(isBitmap))
            {
                return true;
            }

            return false;
        }

        // True while the Excel cell editor has the focus.
        public static bool IsExcelCellEditorFocused()
        {
            return ExpansionSettings.IsExcel && ExcelCellEditor.IsFocused();
        }

        // Moves the caret left inside the Excel cell editor; false when this is not
        // Excel and the standard synthetic Left press should run.
        public static bool TryMoveExcelCaretLeft(int count)
        {
            // Needs both the configuration switch and a focused Excel cell editor; otherwise false
            // hands the move back to the caller's synthetic key press.
            if (!ExpansionConfig.ExcelCaretViaUiAutomation) return false;
            if (!ExpansionSettings.IsExcel || !ExcelCellEditor.IsFocused()) return false;

            return ExcelCellEditor.TryMoveCaretLeft(count);
        }

        public static bool IsImageExpansionBlockedAtFocus()
        {
            // The answer comes entirely from the Outlook automation class.
            return OutlookOfficeAutomation.ImageExpansionBlockedAtFocus();
        }
    }
}
