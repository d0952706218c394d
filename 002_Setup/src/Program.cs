/*
 * Applies a Windows Installer patch to whichever configured product build is present. Main walks
 * PatchSpecs in order and asks msi.dll whether each target product is installed at the exact
 * version. The first match ends the loop, whatever happens next: if the patch is already
 * registered, nothing is done; otherwise the .msp file beside the executable is applied. A message
 * box reports the outcome, and the installer result becomes the process exit code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Setup
{
    public static class Program
    {
        /// <summary>
        /// Only the codes this program tests are named; any other installer result still comes back
        /// as an unnamed value and is shown in hex by Main.
        /// </summary>
        private enum MsiError : uint
        {
            NoError       = 0x00000000,
            UnknownProduct = 0x00000645,
            NoMoreItems    = 0x00000103,
            SuccessRebootInitiated = 0x00000669,
            SuccessRebootRequired  = 0x00000BC2
        }

        private enum MsiInstallType : int
        {
            Default = 0,
            NetworkImage = 1,
            SingleInstance = 2
        }

        /// <summary>
        /// Property names are passed as literal strings to the msi.dll queries below.
        /// </summary>
        private static class MsiProperty
        {
            public const string InstallDate    = "InstallDate";
            public const string LocalPackage   = "LocalPackage";
            public const string VersionString  = "VersionString";
        }

        #region V2.0.9

        private const string ProductCodeR9x64 = "{C5DBA106-3BBD-48D6-AC15-063EE9D7C869}";
        private const string PatchCodeR9x64   = "{A374AB00-336E-438F-9664-3B7281019DEE}";
        private const string PatchPathR9x64   = @"patch-r9.2-x64.msp";

        private const string ProductCodeR9x86 = "{42A0077F-299B-4962-ACA7-19C0EF07A3E5}";
        private const string PatchCodeR9x86   = "{19B4C90C-4456-48EE-9912-605CEF37F6B0}";
        private const string PatchPathR9x86   = @"patch-r9.2-x86.msp";

        private const string ProductVersionR9 = "2.0.6142.0100"; 

        /// <summary>
        /// Order matters: the first entry whose product is installed at its version is the only one
        /// processed.
        /// </summary>
        private static readonly PatchSpecification[] PatchSpecs = new[]
        {
            new PatchSpecification
            {
                Path                 = PatchPathR9x64,
                Code                 = PatchCodeR9x64,
                TargetProductCode    = ProductCodeR9x64,
                TargetProductVersion = ProductVersionR9
            },
            new PatchSpecification
            {
                Path                 = PatchPathR9x86,
                Code                 = PatchCodeR9x86,    
                TargetProductCode    = ProductCodeR9x86,
                TargetProductVersion = ProductVersionR9
            }
        };

        #endregion

        [DllImport("msi", EntryPoint = "MsiGetProductInfo", CharSet = CharSet.Auto)]
        private static extern MsiError MsiGetProductInfo([In] string product, [In] string property, [Out] StringBuilder valueBuf, [In, Out] ref int len);
        [DllImport("msi", EntryPoint = "MsiGetPatchInfo", CharSet = CharSet.Auto)]
        private static extern MsiError MsiGetPatchInfo([In] string patch, [In] string attribute, [In] IntPtr value, [In] IntPtr valueSize);
        [DllImport("msi", EntryPoint = "MsiApplyPatch", CharSet = CharSet.Auto)]
        private static extern MsiError MsiApplyPatch([In] string patchPackage, [In] string installPackage, [In] MsiInstallType installType, [In] string commandLine);

        public static int Main()
        {
            // Every path after a successful product check returns, so later specs are tried only
            // while earlier products are absent.
            foreach (var patch in PatchSpecs)
            {
                // проверяем установлен ли продукт
                if (!IsProductInstalled(patch.TargetProductCode, patch.TargetProductVersion))
                    continue;

                //проверяем установлен ли патч
                if (IsPatchInstalled(patch.Code))
                {
                    // Exits with 0 without calling the installer, so rerunning the setup is
                    // harmless.
                    MessageBox.Show("Установка не требуется. Данное обновление ValdeTra УЦ 2.0 уже установлено.", "Обновление ValdeTra УЦ 2.0", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }

                // The path is resolved against the executable's folder, not the current directory.
                var result = ApplyPatch(patch.Path);
                // The patch is applied also when the installer asks for, or starts, a reboot.
                if (result == MsiError.SuccessRebootRequired || result == MsiError.SuccessRebootInitiated)
                    result = MsiError.NoError;
                if (result == MsiError.NoError)
                    MessageBox.Show("Обновление ValdeTra УЦ 2.0 успешно установлено.", "Обновление ValdeTra УЦ 2.0", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show(string.Format("Обновление ValdeTra УЦ 2.0 завершилось неуспешно. Код ошибки: 0x{0:X8}", (uint)result), "Обновление ValdeTra УЦ 2.0", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The installer code is returned as the exit code, so 0 means success (a reboot
                // request included) and any other value is the Windows Installer error.
                return (int) result;
            }
            // Reached only when no spec's product is installed at its exact version.
            MessageBox.Show("ValdeTra УЦ 2.0 не установлен, либо установлена версия, для которой не требуется обновление.", "Обновление ValdeTra УЦ 2.0", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        /// <summary>
        /// The buffer holds the expected version plus a terminator; len is in/out, so a longer
        /// installed string fails the call and gives false.
        /// </summary>
        private static bool IsProductInstalled(string productCode, string productVersion)
        {
            int len = productVersion.Length + 1;
            var productVersionSb = new StringBuilder(len);
            MsiError res = MsiGetProductInfo(productCode, MsiProperty.VersionString, productVersionSb, ref len);
            if(res != MsiError.NoError)
                return false;
            // The comparison is ordinal text, not numeric: "2.0.6142.0100" does not match an
            // installed "2.0.6142.100".
            return string.Equals(productVersion, productVersionSb.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// No buffer is passed, so only the return code matters; any result other than NoError
        /// counts as not installed.
        /// </summary>
        private static bool IsPatchInstalled(string patchCode)
        {
            MsiError res = MsiGetPatchInfo(patchCode, MsiProperty.LocalPackage, IntPtr.Zero, IntPtr.Zero);
            return res == MsiError.NoError;
        }

        /// <summary>
        /// No install package or command line is given, so the installer picks the target from the
        /// patch itself; its result is returned unchanged.
        /// </summary>
        private static MsiError ApplyPatch(string relativePath)
        {
            string patchPath = BuildFullPath(relativePath);
            return MsiApplyPatch(patchPath, null, MsiInstallType.Default, null);
        }

        /// <summary>
        /// Using the entry assembly's location means the .msp files must ship in the same folder as
        /// the executable.
        /// </summary>
        private static string BuildFullPath(string relativePath)
        {
            Assembly startupAssembly = Assembly.GetEntryAssembly();
            string appFolder = Path.GetDirectoryName(startupAssembly.Location);
            return Path.Combine(appFolder, relativePath);
        }

        /// <summary>
        /// Holds one patch and the single product code and version it may be applied to.
        /// </summary>
        private struct PatchSpecification
        {
            internal string Path;
            internal string Code;
            internal string TargetProductCode;
            internal string TargetProductVersion;
        }
    }
}
