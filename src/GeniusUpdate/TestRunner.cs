/*
 * Defines the test steps, the result codes a test can report, and a status callback that pairs a
 * result with message text.
 */
using System.Windows.Forms;

namespace GeniusUpdate
{
    public enum TEST_STEPS
    {
        START,
        CONNECT,
        UPLOAD_FIRMWARE,
        ALIGN_ROTOR,
        TEST_END,
    }

    public enum TEST_RESULT
    {
        UNKNOWN,
        TEST_RUNNING,
        TEST_OK,
        TEST_FAILED,
        INVALID_FIRMWARE,
        FIRMWARE_VERSION_OK,
    }

    public delegate void DelegateUpdateStatus(TEST_RESULT TestResult, string s);
}
