/*
 * Sends a byte array to a named Windows printer unchanged through the winspool spooler API,
 * declaring the data type RAW so the driver passes the bytes through without rendering them. The
 * public path opens the printer, starts a one-page document, copies the managed bytes into
 * unmanaged memory for WritePrinter, then ends the page and the document. Nested finally blocks
 * release the handle and buffers on every exit. Failures return false, with the Win32 error code
 * read straight after the failing call.
 */
using System.Runtime.InteropServices;

namespace BillingApp.Reports;

/// <summary>Raw ESC/POS byte transport to a Windows printer.</summary>
internal static class RawPrinterHelper
{
    /// <summary>
    /// The ANSI entry points match CharSet.Ansi, so the printer name and the DOCINFOA strings are
    /// marshalled as single-byte strings.
    /// </summary>
    [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.Drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr hPrinter, int level, IntPtr pDocInfo);

    [DllImport("winspool.Drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

    /// <summary>
    /// Field order must match the Win32 DOC_INFO_1 layout, because StartDocPrinter is called with
    /// level 1; a null pOutputFile sends the job to the printer rather than to a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct DOCINFOA
    {
        [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
        [MarshalAs(UnmanagedType.LPStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
    }

    /// <summary>
    /// Convenience overload that discards the error code.
    /// </summary>
    public static bool SendBytesToPrinter(string printerName, byte[] bytes, string documentName = "Thermal Receipt")
        => SendBytesToPrinter(printerName, bytes, out _, documentName);

    /// <summary>Sends raw bytes; on failure sets <paramref name="lastWin32Error"/> from <see cref="Marshal.GetLastWin32Error"/>.</summary>
    public static bool SendBytesToPrinter(string printerName, byte[] bytes, out int lastWin32Error,
        string documentName = "Thermal Receipt")
    {
        lastWin32Error = 0;
        // An empty name or empty payload returns false with error 0 and never reaches the spooler;
        // this check sits outside the try, so a null array throws instead.
        if (string.IsNullOrWhiteSpace(printerName) || bytes.Length == 0)
        {
            return false;
        }

        // Each resource starts at zero so the outer finally releases only what was actually
        // acquired.
        var hPrinter = IntPtr.Zero;
        var pDoc = IntPtr.Zero;
        var pUnmanagedBytes = IntPtr.Zero;

        try
        {
            var trimmedName = printerName.Trim();
            if (!OpenPrinter(trimmedName, out hPrinter, IntPtr.Zero) || hPrinter == IntPtr.Zero)
            {
                // Read immediately, because a later P/Invoke would overwrite the last-error value
                // that SetLastError = true preserves.
                lastWin32Error = Marshal.GetLastWin32Error();
                return false;
            }

            var doc = new DOCINFOA
            {
                pDocName = documentName,
                pDataType = "RAW"
            };

            // The struct is copied into unmanaged memory by hand because StartDocPrinter takes an
            // IntPtr; fDeleteOld is false because the buffer is freshly allocated.
            pDoc = Marshal.AllocHGlobal(Marshal.SizeOf<DOCINFOA>());
            Marshal.StructureToPtr(doc, pDoc, false);

            // A zero job id means failure; returning here skips EndDocPrinter because no document
            // was started, while the outer finally still closes the handle.
            if (StartDocPrinter(hPrinter, 1, pDoc) == 0)
            {
                lastWin32Error = Marshal.GetLastWin32Error();
                return false;
            }

            // Each End call sits in the finally that matches its successful Start, so the page and
            // the document are closed only if they were opened.
            try
            {
                if (!StartPagePrinter(hPrinter))
                {
                    lastWin32Error = Marshal.GetLastWin32Error();
                    return false;
                }

                try
                {
                    pUnmanagedBytes = Marshal.AllocHGlobal(bytes.Length);
                    Marshal.Copy(bytes, 0, pUnmanagedBytes, bytes.Length);

                    var ok = WritePrinter(hPrinter, pUnmanagedBytes, bytes.Length, out var written);
                    // Success needs a true result and at least one byte written, so a partial
                    // write still counts as success.
                    if (!ok || written <= 0)
                    {
                        lastWin32Error = Marshal.GetLastWin32Error();
                    }
                    return ok && written > 0;
                }
                finally
                {
                    EndPagePrinter(hPrinter);
                }
            }
            finally
            {
                EndDocPrinter(hPrinter);
            }
        }
        catch
        {
            lastWin32Error = Marshal.GetLastWin32Error();
            return false;
        }
        finally
        {
            if (pUnmanagedBytes != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pUnmanagedBytes);
            }

            if (pDoc != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pDoc);
            }

            if (hPrinter != IntPtr.Zero)
            {
                ClosePrinter(hPrinter);
            }
        }
    }
}
