using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

// Companion process for Raptool: clipboard copy, per-user DPAPI protection and
// user verification (Windows Hello, falling back to the account password).
//
// Usage: RaptoolVaultHelper copy                              (UTF-8 text on stdin)
//        RaptoolVaultHelper protect|unprotect [note-id]      (raw bytes on stdin)
//        RaptoolVaultHelper available
//        RaptoolVaultHelper verify <owner-hwnd> <message-base64>
// Output on stdout:
//   copy:      {"ok":true} exit 0, {"ok":false,"code":"clipboard"} exit 5
//   protect:   raw DPAPI CurrentUser output   exit 0|3
//   unprotect: raw plaintext                  exit 0|3
//   available: {"ok":true,"hello":"..."}
//   verify:    {"ok":true,"method":"hello|password"}  exit 0
//              {"ok":false,"code":"cancelled|failed|not_available|retries_exhausted|device_busy"}  exit 4
//   unknown command: exit 2; unexpected error: exit 1
internal static class RaptoolVaultHelper
{
    static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

    const uint CF_UNICODETEXT = 13;
    const uint GMEM_MOVEABLE = 2;
    const string ClassName = "Windows.Security.Credentials.UI.UserConsentVerifier";

    [MTAThread]
    static int Main(string[] args)
    {
        try
        {
            string mode = args.Length > 0 ? args[0] : String.Empty;
            switch (mode)
            {
                case "available":
                    return Out("{\"ok\":true,\"hello\":\"" + AvailabilityName(CheckAvailability()) + "\"}", 0);

                case "verify":
                {
                    long hwndVal = 0;
                    if (args.Length > 1) Int64.TryParse(args[1], out hwndVal);
                    string message = "Unlock your encrypted notes";
                    if (args.Length > 2)
                    {
                        try { message = Encoding.UTF8.GetString(Convert.FromBase64String(args[2])); }
                        catch { }
                    }
                    if (message.Length > 200) message = message.Substring(0, 200);
                    return Verify(new IntPtr(hwndVal), message);
                }

                case "protect":
                case "unprotect":
                {
                    string note = args.Length > 1 ? args[1] : String.Empty;
                    byte[] entropy = Encoding.UTF8.GetBytes("Raptool Vault v2|" + note);
                    byte[] input = ReadAllStdin();
                    byte[] output = null;
                    try
                    {
                        output = mode == "protect"
                            ? ProtectedData.Protect(input, entropy, DataProtectionScope.CurrentUser)
                            : ProtectedData.Unprotect(input, entropy, DataProtectionScope.CurrentUser);
                        using (Stream stdout = Console.OpenStandardOutput())
                        {
                            stdout.Write(output, 0, output.Length);
                            stdout.Flush();
                        }
                        return 0;
                    }
                    catch (CryptographicException) { return 3; }
                    finally
                    {
                        Array.Clear(input, 0, input.Length);
                        if (output != null) Array.Clear(output, 0, output.Length);
                    }
                }

                case "copy":
                {
                    byte[] input = ReadAllStdin();
                    try { return !CopyText(input) ? Out("{\"ok\":false,\"code\":\"clipboard\"}", 5) : Out("{\"ok\":true}", 0); }
                    finally { Array.Clear(input, 0, input.Length); }
                }

                default:
                    return Out("{\"ok\":false,\"code\":\"bad_command\"}", 2);
            }
        }
        catch (Exception ex)
        {
            return Out("{\"ok\":false,\"code\":\"error\",\"hr\":\"" + Marshal.GetHRForException(ex).ToString("X8") + "\"}", 1);
        }
    }

    // -- pipes (bytes in/out; never mixed with characters) ---------------------

    static byte[] ReadAllStdin()
    {
        using (Stream stdin = Console.OpenStandardInput())
        using (MemoryStream ms = new MemoryStream())
        {
            byte[] chunk = new byte[8192];
            int n;
            while ((n = stdin.Read(chunk, 0, chunk.Length)) > 0) ms.Write(chunk, 0, n);
            Array.Clear(chunk, 0, chunk.Length);
            byte[] result = ms.ToArray();
            byte[] buffer = ms.GetBuffer();
            Array.Clear(buffer, 0, buffer.Length);
            return result;
        }
    }

    // -- clipboard (UTF-8 text in, CF_UNICODETEXT out) ---------------------------

    [DllImport("user32.dll", SetLastError = true)] static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll")] static extern bool CloseClipboard();
    [DllImport("user32.dll")] static extern bool EmptyClipboard();
    [DllImport("user32.dll")] static extern IntPtr SetClipboardData(uint format, IntPtr mem);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterClipboardFormat(string name);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr mem);
    [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr mem);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalFree(IntPtr mem);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateWindowEx(int exStyle, string cls, string name, int style,
        int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
    [DllImport("user32.dll")] static extern bool DestroyWindow(IntPtr hwnd);

    // The clipboard is opened with a message-only window (HWND_MESSAGE parent)
    // as its owner.  A message-only window is never shown.
    static bool CopyText(byte[] utf8)
    {
        char[] chars = Encoding.UTF8.GetChars(utf8);
        byte[] utf16 = new byte[(chars.Length + 1) * 2];
        Encoding.Unicode.GetBytes(chars, 0, chars.Length, utf16, 0);
        Array.Clear(chars, 0, chars.Length);

        IntPtr hwnd = CreateWindowEx(0, "STATIC", "Raptool clipboard", 0, 0, 0, 0, 0,
            HWND_MESSAGE, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (hwnd == IntPtr.Zero) { Array.Clear(utf16, 0, utf16.Length); return false; }
        try
        {
            // OpenClipboard can momentarily fail while another process holds
            // the clipboard; retry briefly rather than failing outright.
            bool opened = false;
            for (int i = 0; i < 20 && !(opened = OpenClipboard(hwnd)); i++) Thread.Sleep(25);
            if (!opened) return false;
            try
            {
                if (!EmptyClipboard()) return false;

                // Marker formats keeping the text away from clipboard monitors,
                // clipboard history and cloud clipboard sync.
                byte[] zero = BitConverter.GetBytes(0);
                bool marked = SetFormat(RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing"), zero)
                            & SetFormat(RegisterClipboardFormat("CanIncludeInClipboardHistory"), zero)
                            & SetFormat(RegisterClipboardFormat("CanUploadToCloudClipboard"), zero);
                if (!marked) { EmptyClipboard(); return false; }

                if (!SetFormat(CF_UNICODETEXT, utf16)) { EmptyClipboard(); return false; }
                return true;
            }
            finally { CloseClipboard(); }
        }
        finally
        {
            // ownership of the global memory passed to SetClipboardData transfers
            // to the system on success, so it must NOT be freed here
            DestroyWindow(hwnd);
            Array.Clear(utf16, 0, utf16.Length);
        }
    }

    static bool SetFormat(uint fmt, byte[] data)
    {
        IntPtr mem = GlobalOf(data);
        if (mem == IntPtr.Zero) return false;
        if (SetClipboardData(fmt, mem) == IntPtr.Zero) { GlobalFree(mem); return false; }
        return true;   // success: the system owns `mem` now, do not free it
    }

    static IntPtr GlobalOf(byte[] data)
    {
        IntPtr mem = GlobalAlloc(GMEM_MOVEABLE, new UIntPtr((uint)data.Length));
        if (mem == IntPtr.Zero) return IntPtr.Zero;
        IntPtr locked = GlobalLock(mem);
        if (locked == IntPtr.Zero) { GlobalFree(mem); return IntPtr.Zero; }
        Marshal.Copy(data, 0, locked, data.Length);
        GlobalUnlock(mem);
        return mem;
    }

    static int Out(string json, int code) { Console.Out.Write(json + "\n"); Console.Out.Flush(); return code; }

    // -- WinRT COM plumbing, vtable-driven (combase.dll, ordinary activation path) ---

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int GetIntFn(IntPtr self, out int value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int GetOpFn(IntPtr self, out IntPtr op);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int GetOpForWindowFn(IntPtr self, IntPtr hwnd, IntPtr message, ref Guid riid, out IntPtr op);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int GetOpMsgFn(IntPtr self, IntPtr message, out IntPtr op);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr obj);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int VoidFn(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint ReleaseFn(IntPtr self);

    static T Slot<T>(IntPtr obj, int slot) where T : class
    {
        IntPtr vtbl = Marshal.ReadIntPtr(obj);
        IntPtr fn = Marshal.ReadIntPtr(vtbl, slot * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer(fn, typeof(T)) as T;
    }

    static void Release(IntPtr p) { if (p != IntPtr.Zero) Slot<ReleaseFn>(p, 2)(p); }

    [DllImport("combase.dll")] static extern int RoInitialize(int initType);
    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    static extern int WindowsCreateString(string s, int length, out IntPtr hstring);
    [DllImport("combase.dll")] static extern int WindowsDeleteString(IntPtr hstring);
    [DllImport("combase.dll")] static extern int RoGetActivationFactory(IntPtr classId, ref Guid iid, out IntPtr factory);

    static Guid IID_Interop   = new Guid("39E050C3-4E74-441A-8DC0-B81104DF949C");
    static Guid IID_Statics   = new Guid("AF4F3F91-564C-4DDC-B8B5-973447627C65");
    static Guid IID_OpResult  = new Guid("FD596FFD-2318-558F-9DBE-D21DF43764A5");
    static Guid IID_AsyncInfo = new Guid("00000036-0000-0000-C000-000000000046");

    static IntPtr Factory(Guid iid)
    {
        RoInitialize(1 /* MTA */);
        IntPtr hs;
        if (WindowsCreateString(ClassName, ClassName.Length, out hs) != 0) return IntPtr.Zero;
        try
        {
            IntPtr factory; Guid local = iid;
            return RoGetActivationFactory(hs, ref local, out factory) == 0 ? factory : IntPtr.Zero;
        }
        finally { WindowsDeleteString(hs); }
    }

    // IAsyncInfo.get_Status = 7, IAsyncOperation<T>.GetResults = 8, IAsyncInfo.Cancel = 9.
    // Bounded poll of the async action rather than a blocking WinRT wait handle.
    static int Await(IntPtr op, int timeoutMs)
    {
        IntPtr info;
        Guid iid = IID_AsyncInfo;
        if (Slot<QueryInterfaceFn>(op, 0)(op, ref iid, out info) != 0) return -1;
        try
        {
            int status = 0, waited = 0;
            while (true)
            {
                if (Slot<GetIntFn>(info, 7)(info, out status) != 0) return -1;
                if (status != 0) break;
                if (waited >= timeoutMs) { Slot<VoidFn>(info, 9)(info); return -1; }
                Thread.Sleep(40); waited += 40;
            }
            if (status != 1) return -1;                       // 1 = completed
            int result; return Slot<GetIntFn>(op, 8)(op, out result) == 0 ? result : -1;
        }
        finally { Release(info); }
    }

    // CheckAvailabilityAsync = statics vtable slot 6, RequestVerificationAsync(message)
    // = statics slot 7; RequestVerificationForWindowAsync = interop slot 6.
    static int CheckAvailability()
    {
        IntPtr statics = Factory(IID_Statics);
        if (statics == IntPtr.Zero) return -1;
        try
        {
            IntPtr op;
            if (Slot<GetOpFn>(statics, 6)(statics, out op) != 0 || op == IntPtr.Zero) return -1;
            try { return Await(op, 30000); }
            finally { Release(op); }
        }
        finally { Release(statics); }
    }

    static string AvailabilityName(int a)
    {
        switch (a)
        {
            case 0: return "available";
            case 1: return "device_not_present";
            case 2: return "not_configured";
            case 3: return "disabled_by_policy";
            case 4: return "device_busy";
            default: return "unknown";
        }
    }

    // 0 = verified, 6 = cancelled, 5 = retries exhausted, 4 = device busy,
    // 1/2/3 = some flavour of "can't right now".  -1 = an unexpected native failure.
    static int HelloVerify(IntPtr hwnd, string message)
    {
        IntPtr hs;
        if (WindowsCreateString(message, message.Length, out hs) != 0) return -1;
        try
        {
            IntPtr op = IntPtr.Zero;
            if (hwnd != IntPtr.Zero)
            {
                IntPtr interop = Factory(IID_Interop);
                if (interop != IntPtr.Zero)
                {
                    try
                    {
                        Guid iid = IID_OpResult;
                        if (Slot<GetOpForWindowFn>(interop, 6)(interop, hwnd, hs, ref iid, out op) != 0) op = IntPtr.Zero;
                    }
                    finally { Release(interop); }
                }
            }
            if (op == IntPtr.Zero)
            {
                IntPtr statics = Factory(IID_Statics);
                if (statics == IntPtr.Zero) return -1;
                try { if (Slot<GetOpMsgFn>(statics, 7)(statics, hs, out op) != 0) op = IntPtr.Zero; }
                finally { Release(statics); }
            }
            if (op == IntPtr.Zero) return -1;
            try { return Await(op, 5 * 60 * 1000); }
            finally { Release(op); }
        }
        finally { WindowsDeleteString(hs); }
    }

    // Windows Hello when it is available or busy; if Hello reports that it
    // can't verify right now, CredUIPromptForWindowsCredentials restricted to
    // the signed-in account (CREDUIWIN_ENUMERATE_CURRENT_USER | CREDUIWIN_IN_CRED_ONLY),
    // verified via CredUnPackAuthenticationBuffer + LogonUser.
    static int Verify(IntPtr hwnd, string message)
    {
        int avail = CheckAvailability();
        if (avail == 0 || avail == 4)   // available, or merely busy right now
        {
            int r = HelloVerify(hwnd, message);
            if (r == 0) return Out("{\"ok\":true,\"method\":\"hello\"}", 0);
            if (r == 6) return Out("{\"ok\":false,\"code\":\"cancelled\"}", 4);
            if (r == 5) return Out("{\"ok\":false,\"code\":\"retries_exhausted\"}", 4);
            if (r == 4) return Out("{\"ok\":false,\"code\":\"device_busy\"}", 4);
            if (r != 1 && r != 2 && r != 3) return Out("{\"ok\":false,\"code\":\"failed\"}", 4);
            // 1/2/3: fall through to the password prompt
        }

        int pw = PasswordVerify(hwnd, message);
        if (pw == 0) return Out("{\"ok\":true,\"method\":\"password\"}", 0);
        if (pw == 1) return Out("{\"ok\":false,\"code\":\"cancelled\"}", 4);
        if (pw == 2) return Out("{\"ok\":false,\"code\":\"failed\"}", 4);
        return Out("{\"ok\":false,\"code\":\"not_available\"}", 4);
    }

    static void Wipe(IntPtr p, uint n)
    {
        for (uint i = 0; i < n; i++) Marshal.WriteByte(p, (int)i, 0);
    }

    // -- password fallback (credui + advapi32) -----------------------------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CREDUI_INFO
    {
        public int cbSize;
        public IntPtr hwndParent;
        public string pszMessageText;
        public string pszCaptionText;
        public IntPtr hbmBanner;
    }

    [DllImport("credui.dll", CharSet = CharSet.Unicode)]
    static extern int CredUIPromptForWindowsCredentials(ref CREDUI_INFO info, int authError,
        ref uint authPackage, IntPtr inBuf, uint inSize, out IntPtr outBuf, out uint outSize,
        ref bool save, int flags);

    [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredUnPackAuthenticationBuffer(int flags, IntPtr buf, uint size,
        StringBuilder user, ref int userLen, StringBuilder domain, ref int domainLen,
        StringBuilder password, ref int passwordLen);

    [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredPackAuthenticationBuffer(int flags, string user, string password,
        IntPtr packed, ref int packedSize);

    [DllImport("ole32.dll")] static extern void CoTaskMemFree(IntPtr p);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool LogonUser(string user, string domain, string password, int logonType, int provider, out IntPtr token);

    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);

    const int CREDUIWIN_ENUMERATE_CURRENT_USER = 0x00000200;
    const int CREDUIWIN_IN_CRED_ONLY = 0x00000020;
    const int CRED_PACK_PROTECTED_CREDENTIALS = 1;
    const int ERROR_CANCELLED = 1223;
    const int ERROR_LOGON_FAILURE = 1326;

    // 0 = verified, 1 = cancelled, 2 = wrong password x MaxAttempts, 3 = failed.
    // The account is pre-filled and read-only; only its password may be typed.
    static int PasswordVerify(IntPtr hwnd, string message)
    {
        WindowsIdentity ident = WindowsIdentity.GetCurrent();
        string username = ident.Name;   // DOMAIN\user or user
        uint authPackage = 0;
        int authError = 0;

        for (int attempt = 0; attempt < 1 /* MaxAttempts */; attempt++)
        {
            CREDUI_INFO info = new CREDUI_INFO();
            info.cbSize = Marshal.SizeOf(typeof(CREDUI_INFO));
            info.hwndParent = hwnd;
            info.pszCaptionText = "Raptool";
            info.pszMessageText = message + (attempt > 0 ? "\n\nThe password was not right. Try again." : String.Empty);

            // Pre-pack just the username: flags restrict the dialog to ONLY
            // this account (no freehand username entry), so the user can only
            // type the password for this fixed account.
            IntPtr inBuf = IntPtr.Zero;
            int inSize = 0;
            CredPackAuthenticationBuffer(0, username, String.Empty, IntPtr.Zero, ref inSize);
            if (inSize > 0)
            {
                inBuf = Marshal.AllocCoTaskMem(inSize);
                if (!CredPackAuthenticationBuffer(0, username, String.Empty, inBuf, ref inSize))
                {
                    Marshal.FreeCoTaskMem(inBuf);
                    inBuf = IntPtr.Zero;
                    inSize = 0;
                }
            }

            IntPtr outBuf; uint outSize; bool save = false;
            int flags = CREDUIWIN_ENUMERATE_CURRENT_USER | (inBuf != IntPtr.Zero ? CREDUIWIN_IN_CRED_ONLY : 0);

            int err;
            try { err = CredUIPromptForWindowsCredentials(ref info, authError, ref authPackage, inBuf, (uint)inSize, out outBuf, out outSize, ref save, flags); }
            catch { return 3; }
            finally { if (inBuf != IntPtr.Zero) Marshal.FreeCoTaskMem(inBuf); }

            if (err == ERROR_CANCELLED) return 1;
            if (err != 0) return 3;

            StringBuilder user = new StringBuilder(514), domain = new StringBuilder(338), pass = new StringBuilder(514);
            int ul = user.Capacity, dl = domain.Capacity, pl = pass.Capacity;
            bool unpacked = CredUnPackAuthenticationBuffer(CRED_PACK_PROTECTED_CREDENTIALS,
                outBuf, outSize, user, ref ul, domain, ref dl, pass, ref pl);
            Wipe(outBuf, outSize);
            CoTaskMemFree(outBuf);
            if (!unpacked) { authError = ERROR_LOGON_FAILURE; continue; }

            string u = user.ToString();
            string dom = domain.ToString();
            if (dom.Length == 0 && u.Contains(@"\"))
            {
                int i = u.IndexOf('\\');
                dom = u.Substring(0, i);
                u = u.Substring(i + 1);
            }

            IntPtr token;
            bool ok = LogonUser(u, dom.Length > 0 ? dom : null, pass.ToString(), 2 /* LOGON32_LOGON_INTERACTIVE */, 0 /* LOGON32_PROVIDER_DEFAULT */, out token);
            pass.Clear(); pass.Append('\0', pl); pass.Clear();   // SecureString not involved here; best-effort scrub
            if (ok)
            {
                bool sameUser = false;
                try { using (WindowsIdentity logged = new WindowsIdentity(token)) sameUser = logged.User != null && logged.User.Equals(ident.User); }
                finally { CloseHandle(token); }
                if (sameUser) return 0;
            }
            authError = ERROR_LOGON_FAILURE;
        }
        return 2;
    }
}
