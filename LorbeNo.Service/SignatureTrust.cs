using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;

namespace LorbeNo.Service;

internal static class SignatureTrust
{
    /// <summary>
    /// Throws unless the file has a valid signature whose primary signer certificate has the given
    /// SHA-1 thumbprint, which is 40 hex digits.
    /// </summary>
    internal static void Verify(string file, string expectedThumbprint)
    {
        // \z, unlike $, also rejects a trailing newline.
        if(!Regex.IsMatch(expectedThumbprint,"\\A[0-9A-Fa-f]{40}\\z"))
            throw new InvalidDataException("署名者の指定が不正です。");
        // The path string and the file structure stay allocated until the close call in finally.
        var path = Marshal.StringToCoTaskMemUni(Path.GetFullPath(file));
        var trustFile = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        var data = new TrustData
        {
            Size = (uint)Marshal.SizeOf<TrustData>(),
            UI = 2,
            Choice = 1,
            File = trustFile,
            StateAction = 1,
            Flags = 0x00001000
        };
        try
        {
            var fileInfo = new TrustFile
            {
                Size = (uint)Marshal.SizeOf<TrustFile>(),
                Path = path,
                Handle = 0,
                Subject = 0
            };
            Marshal.StructureToPtr(fileInfo,trustFile,false);
            // StateAction 1 verifies and keeps provider state in data.State. That state must be
            // released by the close call below, with the same action GUID.
            var result = WinVerifyTrust(-1,ref action,ref data);
            if(result != 0)
                throw new InvalidDataException(
                    $"署名の信頼を確認できません（0x{result:X8}）: {Path.GetFileName(file)}");
            var provider = WTHelperProvDataFromStateData(data.State);
            // Index 0 is the primary signer, without countersigners.
            var signer = provider == 0 ? 0 : WTHelperGetProvSignerFromChain(provider,0,false,0);
            var providerCertificate = signer == 0 ? 0 : WTHelperGetProvCertFromChain(signer,0);
            if(providerCertificate == 0)
                throw new InvalidDataException("検証済み署名者の証明書を取得できません。");
            var item = Marshal.PtrToStructure<ProviderCertificate>(providerCertificate);
            var context = Marshal.PtrToStructure<CertificateContext>(item.Certificate);
            var encoded = new byte[context.Length];
            // The certificate bytes are copied out because the provider state, and the memory they
            // point into, is freed in finally.
            Marshal.Copy(context.Encoded,encoded,0,encoded.Length);
            using var certificate = X509CertificateLoader.LoadCertificate(encoded);
            // Thumbprint is upper-case hex, so the comparison ignores case.
            if(!certificate.Thumbprint.Equals(expectedThumbprint,StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("許可した製品の署名者と一致しません。");
        }
        finally
        {
            // The close runs on every path, including after a failed verification, and its result
            // is ignored.
            data.StateAction = 2;
            _ = WinVerifyTrust(-1,ref action,ref data);
            Marshal.FreeHGlobal(trustFile);
            Marshal.FreeCoTaskMem(path);
        }
    }

    [DllImport("wintrust.dll",ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window,ref Guid action,ref TrustData data);
    [DllImport("wintrust.dll",ExactSpelling = true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
    [DllImport("wintrust.dll",ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provider,uint signer,bool counterSigner,uint counterIndex);
    [DllImport("wintrust.dll",ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer,uint certificate);
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public IntPtr Policy;
        public IntPtr Sip;
        public uint UI;
        public uint Revocation;
        public uint Choice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr State;
        public IntPtr Url;
        public uint Flags;
        public uint UIContext;
        public IntPtr Settings;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustFile
    {
        public uint Size;
        public IntPtr Path;
        public IntPtr Handle;
        public IntPtr Subject;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct ProviderCertificate
    {
        public uint Size;
        public IntPtr Certificate;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct CertificateContext
    {
        public uint Encoding;
        public IntPtr Encoded;
        public uint Length;
        public IntPtr Information;
        public IntPtr Store;
    }
 }
