/*
 * Declares, as an interface, managed signatures for Win32 serial-port file calls and CryptoAPI
 * hashing calls, and passes every native handle as an nint. The serial calls follow the native
 * order: CreateFile opens a port handle, GetCommState, SetCommState and SetCommTimeouts configure
 * it, ReadFile, WriteFile and ClearCommError move data and report errors, and CloseHandle releases
 * it. The crypto calls follow the CryptoAPI order: acquire a provider context, import a key,
 * create a hash bound to that key, set its parameters, hash the data, read the result, then
 * destroy the hash and the key and release the context.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;



namespace com.calranix.api.native
{
	/// <summary>
	/// Description of Win32Native.
	/// </summary>
	internal interface Win32NativeInterface
	{
        nint CreateFile(
          [In] string lpFileName,
          [In] uint dwDesiredAccess,
          [In] uint dwShareMode,
          [In] nint lpSecurityAttributes,
          [In] uint dwCreationDisposition,
          [In] uint dwFlagsAndAttributes,
          [In] nint hTemplateFile);
        /// <summary>
        /// lpBuffer is a raw pointer, so the caller must supply unmanaged or pinned memory at least
        /// nNumberOfBytesToWrite bytes long, and passing zero for lpOverlapped makes the call
        /// synchronous.
        /// </summary>
        bool WriteFile(
            [In]             nint hFile,
            [In]             nint lpBuffer,
            [In]             uint nNumberOfBytesToWrite,
            out              uint lpNumberOfBytesWritten,
            [In, Out]        nint lpOverlapped);
        bool ReadFile(
            [In]         nint hFile,
            [Out]        nint lpBuffer,
            [In]         uint nNumberOfBytesToRead,
            out          uint lpNumberOfBytesRead,
            [In,Out]     nint lpOverlapped);
        bool SetCommTimeouts(
            [In]          nint hFile,
            [In]          ref COMMTIMEOUTS lpCommTimeouts);
        bool GetCommState(
            [In]          nint hFile,
            [In,Out]      ref DCB lpDCB);
        bool SetCommState(
            [In]          nint hFile,
            [In]          ref DCB lpDCB);
        bool ClearCommError(
            [In]          nint hFile,
            out   uint lpErrors,
            out   COMSTAT lpStat);
        bool CloseHandle(
            [In]          nint hObject);
        bool CryptAcquireContext(
            ref nint hProv,
            string pszContainer,
            string pszProvider,
            uint dwProvType,
            uint dwFlags);
        bool CryptImportKey(
            nint hProv,
            byte[] pbKeyData,
            uint dwDataLen,
            nint hPubKey,
            uint dwFlags,
            ref nint hKey);
        bool CryptCreateHash(
            nint hProv,
            uint algId,
            nint hKey,
            uint dwFlags,
            ref nint phHash);
        bool CryptSetHashParam(
            nint hHash,
            uint dwParam,
            byte[] pbData,
            uint dwFlags);
        /// <summary>
        /// Under CryptoAPI, pdwDataLen passes the buffer size in and returns the number of bytes
        /// written.
        /// </summary>
        bool CryptGetHashParam(
            nint hHash,
            uint dwParam,
            byte[] pbData,
            ref uint pdwDataLen,
            uint dwFlags);
        bool CryptHashData(
            nint hHash,
            byte[] pbData,
            uint dataLen,
            uint flags);
        bool CryptDestroyHash(
            nint hHash);
        bool CryptDestroyKey(
            nint phKey);
        bool CryptReleaseContext(
            nint hProv,
            int dwFlags);
	}
}
