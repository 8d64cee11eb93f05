/*
 * Implements the shell's Unicode copy hook as a COM-visible class whose CopyCallback runs before
 * shell folder operations. On a delete, it forwards the source path as DELETE_FOLDER_EVENT through
 * the shared IPC_Client, and it always lets the operation proceed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using GalneLor.Common;

namespace GalneLorCopyHook
{
    public enum eSHELL_FILE_OPERATIONS : uint
    {
        FO_MOVE     = 0x0001,
        FO_COPY     = 0x0002,
        FO_DELETE   = 0x0003,
        FO_RENAME   = 0x0004
    }

    /// <summary>
    /// These match the Win32 dialog results: IDYES allows the operation, IDNO skips it, and
    /// IDCANCEL cancels it.
    /// </summary>
    public enum eCOPYCALLBACK_STATUS : uint
    {
        IDCANCEL    = 0x0002,
        IDYES       = 0x0006,
        IDNO        = 0x0007
    }

    [ComImport]
    [Guid("000214FC-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICopyHook
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        UInt32 CopyCallback(IntPtr hwnd, uint wFunc, uint wFlags,
                  [MarshalAs(UnmanagedType.LPWStr)] string pszSrcFile,
                  uint dwSrcAttribs,
                  [MarshalAs(UnmanagedType.LPWStr)] string pszDestFile,
                  uint dwDestAttribs);
    }

    [ComVisible(true)]
    [Guid("3DBFE143-A692-4708-A04C-0BD1FCAC1B1D")]
    public class DowCopyHook : ICopyHook
    {
        public object SynchronizationObject = new object();

        public DowCopyHook()
        {

        }

        public UInt32 CopyCallback(IntPtr hwnd, uint wFunc, uint wFlags,
                       [MarshalAs(UnmanagedType.LPWStr)] string pszSrcFile,
                       uint dwSrcAttribs,
                       [MarshalAs(UnmanagedType.LPWStr)] string pszDestFile,
                       uint dwDestAttribs)
        {
            try
            {
                // The mask is 1|3 = 3, so only values with both low bits set pass: FO_DELETE (3)
                // does, while FO_MOVE (1), FO_COPY (2) and FO_RENAME (4) do not.
                if ((wFunc & ((uint)eSHELL_FILE_OPERATIONS.FO_MOVE | (uint)eSHELL_FILE_OPERATIONS.FO_DELETE)) == ((uint)eSHELL_FILE_OPERATIONS.FO_MOVE | (uint)eSHELL_FILE_OPERATIONS.FO_DELETE))
                {
                    IPC_Client.GetInstance().SendCommand(ExtensionCommands.DELETE_FOLDER_EVENT, pszSrcFile);
                }
            }
            catch (Exception) { }
            // IDYES is returned even when the IPC call fails.
            return (UInt32)eCOPYCALLBACK_STATUS.IDYES;
        }
    }
}
