/*
 * Turns a one-character status code from the receiver into a numeric code and a display
 * description. GetErrorStatus takes the first character's ASCII byte, subtracts the space
 * character and looks the result up in a fixed table. The constructor runs it with a space, so a
 * new instance starts at code 0 with "No errors reported".
 */
using System.Text;

namespace WellaVik.Core.Models
{
    // Use this class once errors are in use for the gui once again.
    // Also for accessing error logs via the panel.
    public class IxvotiaErrorStatus
    {
        private bool _isError;

        private int _errorCode;
        private string _errorDescription = "";

        /// <summary>
        /// Set alongside each description, but readable only inside the class.
        /// </summary>
        private bool IsError => _isError; // Either error or not.

        public string ErrorDescription => _errorDescription; // Description of the error to display.

        public int ErrorCode => _errorCode;

        public IxvotiaErrorStatus()
        {
            GetErrorStatus(" ");
        }

        public string GetErrorStatus(string ErrorIn) // Must map the ASCII code to a decimal int using ASCII table.
        {
            // Only the first byte is used; an empty string has no byte, so indexing it throws.
            var asciiBytes = Encoding.ASCII.GetBytes(ErrorIn);
            // Offset from space, e.g. ' ' gives 0, '!' gives 1 and '(' gives 8. The byte
            // arithmetic wraps, so characters below space give large values.
            asciiBytes[0] -= 0x20;
            _errorCode = asciiBytes[0];
            // Codes outside 0 to 8 match no case: ErrorCode changes, but the description and flag
            // keep their previous values.
            switch (_errorCode)
            {
                case 0:
                    _errorDescription = "No errors reported";
                    _isError = false;
                    break;
                case 1:
                    _errorDescription = "No errors reported";
                    _isError = false;
                    break;
                case 2:
                    _errorDescription = "Error with Compass/Tilt Serial port - 2";
                    _isError = true;
                    break;
                case 3:
                    _errorDescription = "None";
                    _isError = false;
                    break;
                case 4:
                    _errorDescription = "Error in SPI read (Clock or temperature chip)";
                    _isError = true;
                    break;
                case 5:
                    _errorDescription = "Error in SPI write (Clock or temperature chip)";
                    _isError = true;
                    break;
                case 6:
                    _errorDescription = "Error with SD card access";
                    _isError = true;
                    break;
                case 7:
                    _errorDescription = "Unit Reset";
                    _isError = false;
                    break;
                case 8:
                    _errorDescription = "Error on the SMB Bus (DSP communication)";
                    _isError = true;
                    break;
            }

            return _errorDescription;
        }
    }
}
