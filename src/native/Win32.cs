/*
 * Defines managed forms of the Win32 serial-port DCB and COMSTAT structures and a static facade
 * for serial I/O and CryptoAPI calls. The two structs keep their packed native bit fields in one
 * BitVector32, and their static constructors compute the masks and sections once, in native bit
 * order, for the properties to read and write. Win32 creates one Win32NativeInterface when the
 * type initializes, always a WinPcNative, and forwards each static method to it unchanged.
 * WinPcNative implements the interface explicitly, and each member calls a private P/Invoke into
 * kernel32 or advapi32 with the same arguments and returns the results as they come back.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Specialized;

namespace com.calranix.api.native
{

  /// <summary>
  /// Sequential layout follows the native order: DCBlength, BaudRate, one 32-bit flag word, then
  /// the remaining fields. BitVector32 holds a single int, so Flags takes exactly the 32 bits of
  /// the native flag word.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct DCB
  {

    #region Subtypes
    /// <summary>
    /// The values 0 to 2 fit the two-bit DTR section.
    /// </summary>
    public enum DtrControl
    {
      Disable,
      Enable,
      Handshake
    }

    /// <summary>
    /// The values 0 to 3 fill the two-bit RTS section exactly.
    /// </summary>
    public enum RtsControl
    {
      Disable,
      Enable,
      Handshake,
      Toggle
    }
    #endregion


    public UInt32 DCBlength;
    public UInt32 BaudRate;
    /// <summary>
    /// Every flag property reads and writes this one word. DCB is a value type, so setting a
    /// property on a copy leaves the original unchanged.
    /// </summary>
    BitVector32 Flags;
    /// <summary>
    /// Each int field like this is a one-bit mask that the static constructor assigns; its bit
    /// position comes from the chain of CreateMask calls there.
    /// </summary>
    static readonly int _fBinary;
    public Boolean fBinary
    {
      get { return Flags[_fBinary]; }
      set { Flags[_fBinary] = value; }
    }
    static readonly int _fParity;
    public Boolean fParity
    {
      get { return Flags[_fParity]; }
      set { Flags[_fParity] = value; }
    }
    static readonly int _fOutxCtsFlow;
    public Boolean fOutxCtsFlow
    {
      get { return Flags[_fOutxCtsFlow]; }
      set { Flags[_fOutxCtsFlow] = value; }
    }
    static readonly int _fOutxDsrFlow;
    public Boolean fOutxDsrFlow
    {
      get { return Flags[_fOutxDsrFlow]; }
      set { Flags[_fOutxDsrFlow] = value; }
    }
    /// <summary>
    /// A section stores an offset and a mask. The property casts the stored int straight to the
    /// enum, so a raw value the enum does not name comes back as that number.
    /// </summary>
    static readonly BitVector32.Section _fDtrControl;
    public DtrControl fDtrControl
    {
      get { return (DtrControl)Flags[_fDtrControl]; }
      set { Flags[_fDtrControl] = (int)value; }
    }
    static readonly int _fDsrSensitivity;
    public Boolean fDsrSensitivity
    {
      get { return Flags[_fDsrSensitivity]; }
      set { Flags[_fDsrSensitivity] = value; }
    }
    static readonly int _fTXContinueOnXoff;
    public Boolean fTxContinueOnXoff
    {
      get { return Flags[_fTXContinueOnXoff]; }
      set { Flags[_fTXContinueOnXoff] = value; }
    }
    static readonly int _fOutX;
    public Boolean fOutX
    {
      get { return Flags[_fOutX]; }
      set { Flags[_fOutX] = value; }
    }
    static readonly int _fInX;
    public Boolean fInX
    {
      get { return Flags[_fInX]; }
      set { Flags[_fInX] = value; }
    }
    static readonly int _fErrorChar;
    public Boolean fErrorChar
    {
      get { return Flags[_fErrorChar]; }
      set { Flags[_fErrorChar] = value; }
    }
    static readonly int _fNull;
    public Boolean fNull
    {
      get { return Flags[_fNull]; }
      set { Flags[_fNull] = value; }
    }
    static readonly BitVector32.Section _fRtsControl;
    public RtsControl fRtsControl
    {
      get { return (RtsControl)Flags[_fRtsControl]; }
      set { Flags[_fRtsControl] = (int)value; }
    }
    static readonly int _fAbortOnError;
    public Boolean fAbortOnError
    {
      get { return Flags[_fAbortOnError]; }
      set { Flags[_fAbortOnError] = value; }
    }
    static readonly BitVector32.Section _fDummy;
    public int fDummy
    {
      get { return Flags[_fDummy]; }
      set { Flags[_fDummy] = value; }
    }

    public UInt16 wReserved;
    public UInt16 XonLim;
    public UInt16 XoffLim;
    public byte byteSize;
    public byte Parity;
    public byte StopBits;
    /// <summary>
    /// The struct's default Ansi character set makes these char fields marshal as single bytes.
    /// </summary>
    public char XonChar;
    public char XoffChar;
    public char ErrorChar;
    public char EofChar;
    public char EvtChar;
    public UInt16 wReserved1;

    /// <summary>
    /// CreateMask() gives bit 0, and each CreateMask(previous) gives the next bit, so fBinary
    /// through fOutxDsrFlow are bits 0 to 3. Four one-bit sections fill bits 0 to 3, so DTR's
    /// section (maximum 2, two bits) sits at bits 4-5. Three masks after bit 3 reach bit 6 for
    /// fDsrSensitivity, and the bits that follow run up to fNull at bit 11. Six one-bit sections
    /// after DTR put RTS (maximum 3) at bits 12-13, and three masks after bit 11 put fAbortOnError
    /// at bit 14.
    /// </summary>
    static DCB()
    {
      _fBinary = BitVector32.CreateMask();
      _fParity = BitVector32.CreateMask(_fBinary);
      _fOutxCtsFlow = BitVector32.CreateMask(_fParity);
      _fOutxDsrFlow = BitVector32.CreateMask(_fOutxCtsFlow);
      _fDtrControl = BitVector32.CreateSection(0x2, BitVector32.CreateSection(0x1, BitVector32.CreateSection(0x1, BitVector32.CreateSection(0x1, BitVector32.CreateSection(0x1)))));
      _fDsrSensitivity = BitVector32.CreateMask(BitVector32.CreateMask(BitVector32.CreateMask(_fOutxDsrFlow)));
      _fTXContinueOnXoff = BitVector32.CreateMask(_fDsrSensitivity);
      _fOutX = BitVector32.CreateMask(_fTXContinueOnXoff);
      _fInX = BitVector32.CreateMask(_fOutX);
      _fErrorChar = BitVector32.CreateMask(_fInX);
      _fNull = BitVector32.CreateMask(_fErrorChar);
      _fRtsControl = BitVector32.CreateSection(0x3, BitVector32.CreateSection(0x1, BitVector32.CreateSection(0x1, BitVector32.CreateSection(0x1, BitVector32.CreateSection(0x1, BitVector32.CreateSection(0x1, BitVector32.CreateSection(0x1, _fDtrControl)))))));
      _fAbortOnError = BitVector32.CreateMask(BitVector32.CreateMask(BitVector32.CreateMask(_fNull)));
      _fDummy = BitVector32.CreateSection(0x11, BitVector32.CreateSection(0x1, _fRtsControl));
    }

  }

  /// <summary>
  /// Mirrors the native COMSTAT layout: a 32-bit flag word followed by two 32-bit queue counts.
  /// ClearCommError fills it as an out value.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct COMSTAT
  {
    BitVector32 Flags;
    static readonly int _fCtsHold;
    public Boolean fCtsHold
    {
      get { return Flags[_fCtsHold]; }
      set { Flags[_fCtsHold] = value; }
    }
    static readonly int _fDsrHold;
    public Boolean fDsrHold
    {
      get { return Flags[_fDsrHold]; }
      set { Flags[_fDsrHold] = value; }
    }
    static readonly int _fRlsdHold;
    public Boolean fRlsdHold
    {
      get { return Flags[_fRlsdHold]; }
      set { Flags[_fRlsdHold] = value; }
    }
    static readonly int _fXoffHold;
    public Boolean fXoffHold
    {
      get { return Flags[_fXoffHold]; }
      set { Flags[_fXoffHold] = value; }
    }
    static readonly int _fXoffSent;
    public Boolean fXoffSent
    {
      get { return Flags[_fXoffSent]; }
      set { Flags[_fXoffSent] = value; }
    }
    static readonly int _fEof;
    public Boolean fEof
    {
      get { return Flags[_fEof]; }
      set { Flags[_fEof] = value; }
    }
    static readonly int _fTxim;
    public Boolean fTxim
    {
      get { return Flags[_fTxim]; }
      set { Flags[_fTxim] = value; }
    }
    static readonly BitVector32.Section _fReserved;
    public int fReserved
    {
      get { return Flags[_fReserved]; }
      set { Flags[_fReserved] = value; }
    }

    /// <summary>
    /// ClearCommError reports these: the bytes received but not yet read, and the bytes still
    /// waiting to be sent.
    /// </summary>
    public uint cbInQue;
    public uint cbOutQue;

    /// <summary>
    /// The hold and status flags take bits 0 to 6 in declaration order, each built from the mask
    /// before it.
    /// </summary>
    static COMSTAT()
    {
      _fCtsHold = BitVector32.CreateMask();
      _fDsrHold = BitVector32.CreateMask(_fCtsHold);
      _fRlsdHold = BitVector32.CreateMask(_fDsrHold);
      _fXoffHold = BitVector32.CreateMask(_fRlsdHold);
      _fXoffSent = BitVector32.CreateMask(_fXoffHold);
      _fEof = BitVector32.CreateMask(_fXoffSent);
      _fTxim = BitVector32.CreateMask(_fEof);
      _fReserved = BitVector32.CreateSection(0x19, BitVector32.CreateSection(0x1, BitVector32.CreateSection(0x1, BitVector32.CreateSection(0x1, BitVector32.CreateSection(0x1, BitVector32.CreateSection(0x1, BitVector32.CreateSection(0x1, BitVector32.CreateSection(0x1))))))));
    }
  }

    /// <summary>
    /// Each member has the same signature as the native call it wraps, so callers use the usual
    /// Win32 argument conventions and check the Boolean result.
    /// </summary>
    internal static class Win32
  {
    /// <summary>
    /// The static field initializer calls this once during type initialization, so every forwarding
    /// method shares that single instance.
    /// </summary>
    static private Win32NativeInterface GetWin32Impl()
    {
      return new WinPcNative();
    }

    static Win32NativeInterface impl = GetWin32Impl();
    /// <summary>
    /// Winsock error numbers for WSAEWOULDBLOCK and WSAENOTCONN, as the Windows Sockets API defines
    /// them.
    /// </summary>
    public static int WSAEWOULDBLOCK = 10035;
    public static int WSAENOTCONN = 10057;

    /// <summary>
    /// Returns the native handle unchanged. Win32 reports failure as INVALID_HANDLE_VALUE (-1), and
    /// the handle must later go to CloseHandle.
    /// </summary>
    public static IntPtr CreateFile( string lpFileName,
                                     uint dwDesiredAccess,
                                     uint dwShareMode,
                                     IntPtr lpSecurityAttributes,
                                     uint dwCreationDisposition,
                                     uint dwFlagsAndAttributes,
                                     IntPtr hTemplateFile ) => impl.CreateFile( lpFileName, dwDesiredAccess, dwShareMode, lpSecurityAttributes, dwCreationDisposition, dwFlagsAndAttributes, hTemplateFile );
    /// <summary>
    /// lpBuffer is a raw pointer, so the caller must supply memory of at least
    /// nNumberOfBytesToWrite bytes that stays valid for the whole call. IntPtr.Zero for
    /// lpOverlapped requests a synchronous write.
    /// </summary>
    public static Boolean WriteFile( IntPtr hFile,
                             IntPtr lpBuffer,
                             uint nNumberOfBytesToWrite,
                             out uint lpNumberOfBytesWritten,
                             IntPtr lpOverlapped )  => impl.WriteFile( hFile, lpBuffer, nNumberOfBytesToWrite, out lpNumberOfBytesWritten, lpOverlapped );

    /// <summary>
    /// The call can succeed with fewer bytes than requested, for example when serial timeouts
    /// expire, so callers must use lpNumberOfBytesRead rather than the requested count.
    /// </summary>
    public static Boolean ReadFile( IntPtr hFile,
                             IntPtr lpBuffer,
                             uint nNumberOfBytesToRead,
                             out uint lpNumberOfBytesRead,
                             IntPtr lpOverlapped ) => impl.ReadFile( hFile, lpBuffer, nNumberOfBytesToRead, out lpNumberOfBytesRead, lpOverlapped );

    public static Boolean SetCommTimeouts( IntPtr hFile,
                                    ref COMMTIMEOUTS lpCommTimeouts ) => impl.SetCommTimeouts( hFile, ref lpCommTimeouts );

    /// <summary>
    /// A DCB is usually obtained with GetCommState, changed, and then passed to SetCommState, so
    /// any fields the caller does not set keep the device's current values.
    /// </summary>
    public static Boolean GetCommState( IntPtr hFile,
                                        ref DCB lpDCB ) => impl.GetCommState( hFile, ref lpDCB );

    public static Boolean SetCommState( IntPtr hFile,
                                        ref DCB lpDCB ) => impl.SetCommState( hFile, ref lpDCB );

    /// <summary>
    /// Clears the device error state, returns its error bits in lpErrors and the queue status in
    /// lpStat.
    /// </summary>
    public static Boolean ClearCommError( IntPtr hFile,
                                   out uint lpErrors,
                                   out COMSTAT lpStat ) => impl.ClearCommError( hFile, out lpErrors, out lpStat );

    public static Boolean CloseHandle( IntPtr hObject ) => impl.CloseHandle( hObject );

    // Cryptographic functions
    public static Boolean CryptAcquireContext( ref IntPtr hProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags ) => impl.CryptAcquireContext( ref hProv, pszContainer, pszProvider, dwProvType, dwFlags );
    /// <summary>
    /// The context, key and hash handles obtained through these calls must each be freed by the
    /// matching CryptDestroyHash, CryptDestroyKey or CryptReleaseContext call.
    /// </summary>
    public static Boolean CryptImportKey( IntPtr hProv, byte[] pbKeyData, uint dwDataLen, IntPtr hPubKey, uint dwFlags, ref IntPtr hKey ) => impl.CryptImportKey( hProv, pbKeyData, dwDataLen, hPubKey, dwFlags, ref hKey );
    public static Boolean CryptCreateHash( IntPtr hProv, uint algId, IntPtr hKey, uint dwFlags, ref IntPtr phHash ) => impl.CryptCreateHash( hProv, algId, hKey, dwFlags, ref phHash );
    public static Boolean CryptSetHashParam( IntPtr hHash, uint dwParam, byte[] pbData, uint dwFlags )=> impl.CryptSetHashParam( hHash, dwParam, pbData, dwFlags );
    /// <summary>
    /// pdwDataLen is in/out: on entry it holds the size of pbData, and on return the number of
    /// bytes written or needed.
    /// </summary>
    public static Boolean CryptGetHashParam( IntPtr hHash, uint dwParam, byte[] pbData, ref uint pdwDataLen, uint dwFlags )  => impl.CryptGetHashParam( hHash, dwParam, pbData, ref pdwDataLen, dwFlags );
    public static Boolean CryptHashData( IntPtr hHash, byte[] pbData, uint dataLen, uint flags ) => impl.CryptHashData( hHash, pbData, dataLen, flags );
    public static Boolean CryptDestroyHash( IntPtr hHash ) => impl.CryptDestroyHash( hHash );
    public static Boolean CryptDestroyKey( IntPtr phKey ) => impl.CryptDestroyKey( phKey );
    public static Boolean CryptReleaseContext( IntPtr hProv, int dwFlags )=> impl.CryptReleaseContext( hProv, dwFlags );
  }

  /// <summary>
  /// The interface members are explicit, so inside this class a simple name such as CreateFile
  /// binds to the private static extern, and the forwarding bodies below do not call themselves.
  /// </summary>
  sealed internal class WinPcNative : Win32NativeInterface
  {
    /// <summary>
    /// CharSet.Unicode without ExactSpelling lets the runtime bind the wide entry point
    /// CreateFileW. SetLastError keeps the native error code for Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern IntPtr CreateFile( [In] string lpFileName,
                                     [In] uint dwDesiredAccess,
                                     [In] uint dwShareMode,
                                     [In] IntPtr lpSecurityAttributes,
                                     [In] uint dwCreationDisposition,
                                     [In] uint dwFlagsAndAttributes,
                                     [In] IntPtr hTemplateFile );
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern Boolean WriteFile( [In] IntPtr hFile,
                             [In] IntPtr lpBuffer,
                             [In] uint nNumberOfBytesToWrite,
                             out uint lpNumberOfBytesWritten,
                             [Out] [In] IntPtr lpOverlapped );

    /// <summary>
    /// The buffer is passed as a pointer, so the native call writes straight into the caller's
    /// memory and the marshaler copies nothing back.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern Boolean ReadFile( [In] IntPtr hFile,
                             [Out] IntPtr lpBuffer,
                             [In] uint nNumberOfBytesToRead,
                             out uint lpNumberOfBytesRead,
                             [Out] [In] IntPtr lpOverlapped );

    [DllImport("kernel32.dll", SetLastError=true)]
    static extern Boolean SetCommTimeouts( [In] IntPtr hFile,
                                    [In] ref COMMTIMEOUTS lpCommTimeouts );

    /// <summary>
    /// A DCB with char fields is not blittable, so it is marshaled by copy in both directions;
    /// [In][Out] makes the values GetCommState writes appear in the caller's struct.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern Boolean GetCommState( [In] IntPtr hFile,
                                        [In][Out] ref DCB lpDCB );

    [DllImport("kernel32.dll", SetLastError=true)]
    static extern Boolean SetCommState( [In] IntPtr hFile,
                                        [In] ref DCB lpDCB );

    /// <summary>
    /// The COMSTAT is copied back to the caller after the call returns.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern Boolean ClearCommError( [In] IntPtr hFile,
                                   out uint lpErrors,
                                   out COMSTAT lpStat );

    [DllImport("kernel32.dll", SetLastError=true)]
    static extern Boolean CloseHandle( [In] IntPtr hObject );

    // Cryptographic functions
    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Auto)]
    static extern Boolean CryptAcquireContext( ref IntPtr hProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags );
    /// <summary>
    /// With CharSet.Auto the runtime can bind a W-suffixed entry point where one exists and the
    /// plain name otherwise; of these imports only CryptAcquireContext takes strings.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Auto)]
    static extern Boolean CryptImportKey( IntPtr hProv, byte[] pbKeyData, uint dwDataLen, IntPtr hPubKey, uint dwFlags, ref IntPtr hKey );
    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Auto)]
    static extern Boolean CryptCreateHash( IntPtr hProv, uint algId, IntPtr hKey, uint dwFlags, ref IntPtr phHash );
    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Auto)]
    static extern Boolean CryptSetHashParam( IntPtr hHash, uint dwParam, byte[] pbData, uint dwFlags );
    /// <summary>
    /// A byte array is blittable and is pinned during the call, so bytes the native code writes
    /// into pbData are visible to the caller afterwards.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Auto)]
    static extern Boolean CryptGetHashParam( IntPtr hHash, uint dwParam, byte[] pbData, ref uint pdwDataLen, uint dwFlags );
    [DllImport("advapi32.dll", SetLastError=true)]
    static extern Boolean CryptHashData( IntPtr hHash, byte[] pbData, uint dataLen, uint flags );
    [DllImport("advapi32.dll", SetLastError=true)]
    static extern Boolean CryptDestroyHash( IntPtr hHash );
    [DllImport("advapi32.dll", SetLastError=true)]
    static extern Boolean CryptDestroyKey( IntPtr phKey );
    /// <summary>
    /// Windows resolves DLL names without regard to case, so this is the same library as the other
    /// advapi32 imports.
    /// </summary>
    [DllImport("Advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern bool CryptReleaseContext( IntPtr hProv, int dwFlags );

    /// <summary>
    /// Each explicit interface member passes its arguments unchanged to the extern of the same name
    /// and returns its result.
    /// </summary>
    IntPtr Win32NativeInterface.CreateFile( [In] string lpFileName,
                                     [In] uint dwDesiredAccess,
                                     [In] uint dwShareMode,
                                     [In] IntPtr lpSecurityAttributes,
                                     [In] uint dwCreationDisposition,
                                     [In] uint dwFlagsAndAttributes,
                                     [In] IntPtr hTemplateFile ) =>
      CreateFile( lpFileName, dwDesiredAccess, dwShareMode, lpSecurityAttributes, dwCreationDisposition, dwFlagsAndAttributes, hTemplateFile );

    bool Win32NativeInterface.WriteFile( [In] IntPtr hFile,
                             [In] IntPtr lpBuffer,
                             [In] uint nNumberOfBytesToWrite,
                             out uint lpNumberOfBytesWritten,
                             [Out] [In] IntPtr lpOverlapped ) =>
      WriteFile( hFile, lpBuffer, nNumberOfBytesToWrite, out lpNumberOfBytesWritten, lpOverlapped );

    bool Win32NativeInterface.ReadFile( [In] IntPtr hFile,
                             [Out] IntPtr lpBuffer,
                             [In] uint nNumberOfBytesToRead,
                             out uint lpNumberOfBytesRead,
                             [Out] [In] IntPtr lpOverlapped ) =>
      ReadFile( hFile, lpBuffer, nNumberOfBytesToRead, out lpNumberOfBytesRead, lpOverlapped );

    bool Win32NativeInterface.SetCommTimeouts( [In] IntPtr hFile,
                                    [In] ref COMMTIMEOUTS lpCommTimeouts ) =>
      SetCommTimeouts( hFile, ref lpCommTimeouts );

    bool Win32NativeInterface.GetCommState( [In] IntPtr hFile,
                                        [In][Out] ref DCB lpDCB ) =>
      GetCommState( hFile, ref lpDCB );

    bool Win32NativeInterface.SetCommState( [In] IntPtr hFile,
                                        [In] ref DCB lpDCB ) =>
      SetCommState( hFile, ref lpDCB );

    bool Win32NativeInterface.ClearCommError( [In] IntPtr hFile,
                                   out uint lpErrors,
                                   out COMSTAT lpStat ) =>
      ClearCommError( hFile, out lpErrors, out lpStat );

    /// <summary>
    /// Serial port handles returned by CreateFile are released here.
    /// </summary>
    bool Win32NativeInterface.CloseHandle( [In] IntPtr hObject ) => CloseHandle( hObject );

    // Cryptographic functions
    bool Win32NativeInterface.CryptAcquireContext( [In][Out] ref IntPtr hProv, [In] string pszContainer, [In] string pszProvider, [In] uint dwProvType, [In] uint dwFlags ) => CryptAcquireContext( ref hProv, pszContainer, pszProvider, dwProvType, dwFlags );
    bool Win32NativeInterface.CryptImportKey( [In] IntPtr hProv, [In] byte[] pbKeyData, [In] uint dwDataLen, [In] IntPtr hPubKey, [In] uint dwFlags, [In] [Out] ref IntPtr hKey ) => CryptImportKey( hProv, pbKeyData, dwDataLen, hPubKey, dwFlags, ref hKey );
    bool Win32NativeInterface.CryptCreateHash( [In] IntPtr hProv, [In] uint algId, [In] IntPtr hKey, [In] uint dwFlags, [In] [Out] ref IntPtr phHash ) => CryptCreateHash( hProv, algId, hKey, dwFlags, ref phHash );
    bool Win32NativeInterface.CryptSetHashParam( [In] IntPtr hHash, [In] uint dwParam, [In] byte[] pbData, [In] uint dwFlags ) => CryptSetHashParam( hHash, dwParam, pbData, dwFlags );
    /// <summary>
    /// The [Out] array is the caller's own pinned buffer, so the hash value lands directly in
    /// pbData.
    /// </summary>
    bool Win32NativeInterface.CryptGetHashParam( [In] IntPtr hHash, [In] uint dwParam, [Out] byte[] pbData, [In] [Out] ref uint pdwDataLen, [In] uint dwFlags ) => CryptGetHashParam( hHash, dwParam, pbData, ref pdwDataLen, dwFlags );
    bool Win32NativeInterface.CryptHashData( [In] IntPtr hHash, [In] byte[] pbData, [In] uint dataLen, [In] uint flags ) => CryptHashData( hHash, pbData, dataLen, flags );
    bool Win32NativeInterface.CryptDestroyHash( [In] IntPtr hHash ) => CryptDestroyHash( hHash );
    bool Win32NativeInterface.CryptDestroyKey( [In] IntPtr phKey ) => CryptDestroyKey( phKey );
    /// <summary>
    /// CryptReleaseContext takes its flags as int, so the interface member forwards an int as well.
    /// </summary>
    bool Win32NativeInterface.CryptReleaseContext( [In] IntPtr hProv, [In] int dwFlags ) => CryptReleaseContext( hProv, dwFlags );
  }
}
