/*
 * Imports the thread manager COM interface by its IID as an IUnknown-based interface. Every object
 * it hands out or takes, such as document managers, enumerators, function providers and the
 * compartment manager, crosses as a raw IntPtr that the caller must manage.
 */
using System;
using System.Runtime.InteropServices;

namespace MelsaVel.Source.MarkdownEditor.Editing
{
    /// <summary>
    /// Main TSF management-object interface, ITfThreadMgr manages the global state of input focus across all threads.
    /// </summary>
    [ComImport()]
    [Guid("aa80e801-2021-11d2-93e0-0060b067b86e")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ITfThreadMgr
    {
        /// <summary>
        /// These methods must keep this declaration order, because an IUnknown-based COM import
        /// maps them to vtable slots in sequence.
        /// </summary>
        void Activate(out int clientId);
        void Deactivate();
        void CreateDocumentMgr(out IntPtr docMgr);
        void EnumDocumentMgrs(out IntPtr enumDocMgrs);
        void GetFocus(out IntPtr docMgr);
        void SetFocus(IntPtr docMgr);
        /// <summary>
        /// Returns the window's previous document manager as a raw pointer.
        /// </summary>
        void AssociateFocus(IntPtr hwnd, IntPtr newDocMgr, out IntPtr prevDocMgr);
        /// <summary>
        /// MarshalAs Bool reads the native four-byte BOOL into a .NET bool.
        /// </summary>
        void IsThreadFocus(
            [MarshalAs(UnmanagedType.Bool)] out bool isFocus);
        void GetFunctionProvider(
            ref Guid classId,
            out IntPtr funcProvider);
        void EnumFunctionProviders(
            out IntPtr enumProviders);
        void GetGlobalCompartment(
            out IntPtr compartmentMgr);
    }
}
