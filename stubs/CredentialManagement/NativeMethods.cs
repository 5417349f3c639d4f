// Stands in for CredentialManagement's NativeMethods, which no registry here serves: only the
// Win32 error codes the app compares (the values Windows gives them).
namespace CredentialManagement
{
    public static class NativeMethods
    {
        public enum CREDErrorCodes
        {
            NO_ERROR = 0,
            ERROR_INVALID_PARAMETER = 87,
            ERROR_NOT_FOUND = 1168
        }
    }
}
