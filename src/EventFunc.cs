/*
 * A setup-time installer action that, when the install is committed, tightens folder permissions
 * and deletes an outdated data file, writing every step to a log in the temp folder. Commit runs
 * three steps in a fixed order. Each step has its own try/catch, so an exception in one is logged
 * and the next still runs. The steps are: strip explicit Authenticated Users allow entries from
 * the install folder, strip Everyone from ProgramData\SCOPE and its Dc_System4 subfolder while
 * granting Authenticated Users Modify there, and remove Files\SELECT_FIELD.XML under the install
 * folder. Permission changes go through icacls.exe. HasExplicitAllowRule decides whether to act
 * and also checks the result afterwards, and GetAclText logs before and after snapshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Configuration.Install;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;


namespace InstallLib
{
    /// <summary>
    /// RunInstaller(true) marks the class so installer tooling creates it and calls its overrides,
    /// Commit here, while the assembly is installed.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class EventFunc : Installer
    {
        /// <summary>
        /// ACL 是正で書いているログの保存先ファイル名
        /// Commit が走ると %TEMP%\Dc_System4_install_acl.log に追記する
        /// （msiexec はサイレント実行でダイアログが出ないので、気になるときはこの
        /// ファイルを見る）。
        /// </summary>
        private const string S_LOG_NAME = "Dc_System4_install_acl.log";

        /// <summary>
        /// Holds no state; all work happens in Commit.
        /// </summary>
        public EventFunc()
        {
        }

        #region インストール設定

        /// <summary>
        /// インストール後に動く処理
        /// </summary>
        /// <param name="savedState"></param>
        public override void Commit(IDictionary savedState)
        {
            // The base commit runs first, and nothing after it rethrows, because every later step
            // catches and logs its own exceptions.
            base.Commit(savedState);

            string strName = Context.Parameters["name"];
            // "dir" is null when the parameter was not passed, so every later use checks for null
            // or empty before touching the path.
            string strInstallDirectory = Context.Parameters["dir"];

            WriteLog("==== Commit 開始 (実行ユーザ: " + GetCurrentUserName() + ") ====");
            WriteLog("TARGETDIR = " + (strInstallDirectory == null ? "(Nothing)" : strInstallDirectory));

            // 1) インストール先フォルダの ACL 是正
            try
            {
                if (!string.IsNullOrEmpty(strInstallDirectory) &&
                    Directory.Exists(strInstallDirectory))
                {
                    // Runs only for an existing folder, so the ACL calls inside never see a
                    // missing path.
                    RemoveLegacyAuthenticatedUsersModifyAcl(strInstallDirectory);
                }
                else
                {
                    WriteLog("インストール先フォルダが存在しないため ACL 是正をスキップした。");
                }
            }
            catch (Exception ex)
            {
                WriteLog("インストール先フォルダの ACL 是正で例外: " + ex.ToString());
            }

            // 2) ProgramData\SCOPE とその配下 Dc_System4 の ACL 是正
            try
            {
                // Does not depend on the install folder, because it finds its target from the
                // machine's common application data folder.
                RepairProgramDataScopeAcl();
            }
            catch (Exception ex)
            {
                WriteLog("ProgramData\\SCOPE の ACL 是正で例外: " + ex.ToString());
            }

            // 3) 旧 SELECT_FIELD.XML の撤去
            try
            {
                // May receive null; the method checks this itself and logs a skip.
                DeleteLegacySelectFieldXml(strInstallDirectory);
            }
            catch (Exception ex)
            {
                WriteLog("旧 SELECT_FIELD.XML の削除で例外: " + ex.ToString());
            }

            WriteLog("==== Commit 終了 ====");
        }

        #endregion

        #region ACL 是正

        /// <summary>
        /// インストール先から Authenticated Users の明示ビットを外す。
        /// </summary>
        /// <param name="sInstallFolder">インストール先フォルダ</param>
        private void RemoveLegacyAuthenticatedUsersModifyAcl(string sInstallFolder)
        {
            // The SID is built from the well-known type so that matching does not depend on the
            // localized account name.
            SecurityIdentifier sidAuthenticatedUsers =
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);

            // If no explicit entry exists, icacls is not run at all, so inheritance on the install
            // folder is also left as it was.
            if (!HasExplicitAllowRule(sInstallFolder, sidAuthenticatedUsers))
            {
                WriteLog("インストール先に Authenticated Users の明示 ACE は無い: " + sInstallFolder);
                return;
            }

            WriteLog("インストール先の ACL(是正前): \r\n" + GetAclText(sInstallFolder));

            // /inheritance:e  : 継承を有効化して親からの ACE を取り込む
            // /remove:g       : S-1-5-11 の明示 ACE を全削除
            // （パス末尾に \ が付くと引用符をエスケープしてしまうので付けない）
            RunIcacls(sInstallFolder, "/inheritance:e /remove:g *S-1-5-11");

            WriteLog("インストール先の ACL(是正後): \r\n" + GetAclText(sInstallFolder));

            // The re-check only writes a warning; a leftover entry does not fail the install.
            if (HasExplicitAllowRule(sInstallFolder, sidAuthenticatedUsers))
            {
                WriteLog("警告: インストール先に Authenticated Users の明示 ACE が残っている: " + sInstallFolder);
            }
        }

        /// <summary>
        /// ProgramData\SCOPE と Dc_System4 の Everyone を是正する。
        /// 付与先は Authenticated Users の Modify に限定する。
        /// </summary>
        private void RepairProgramDataScopeAcl()
        {
            // For example, this resolves to C:\ProgramData\SCOPE on a default system, with
            // Dc_System4 under it.
            string strScopeFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SCOPE");
            string strScopeData = Path.Combine(strScopeFolder, "Dc_System4");

            // When SCOPE is missing, neither SCOPE nor Dc_System4 is touched.
            if (!Directory.Exists(strScopeFolder))
            {
                WriteLog("SCOPE フォルダが存在しないため是正をスキップした（データ転送なしの構成）: " + strScopeFolder);
                return;
            }

            SecurityIdentifier sidEveryone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

            // -------- SCOPE フォルダ本体 --------
            WriteLog("SCOPE の ACL(是正前): \r\n" + GetAclText(strScopeFolder));

            // S-1-1-0 = Everyone。本体に Modify があると配下に再継承されるので外す。
            RunIcacls(strScopeFolder, "/inheritance:e /remove:g *S-1-1-0");

            WriteLog("SCOPE の ACL(是正後): \r\n" + GetAclText(strScopeFolder));

            // Checks only SCOPE itself; its subfolders are handled below.
            if (HasExplicitAllowRule(strScopeFolder, sidEveryone))
            {
                WriteLog("警告: SCOPE に Everyone の明示 ACE が残っている: " + strScopeFolder);
            }

            // -------- Dc_System4 配下 --------
            if (!Directory.Exists(strScopeData))
            {
                WriteLog("データフォルダが存在しないため是正をスキップした: " + strScopeData);
                return;
            }

            // The icacls call below adds /T (recurse through subfolders and files), /C (continue
            // past errors) and /Q (suppress success lines), so Everyone is stripped throughout the
            // tree. The grant after it is set on this folder only and reaches children through its
            // inheritance flags.
            WriteLog("Dc_System4 の ACL(是正前): \r\n" + GetAclText(strScopeData));

            // Everyone だけ外す。
            RunIcacls(strScopeData, "/inheritance:e /remove:g *S-1-1-0 /T /C /Q");

            // 一般利用者が動くために必要
            GrantAuthenticatedUsersModify(strScopeData);

            WriteLog("Dc_System4 の ACL(是正後): \r\n" + GetAclText(strScopeData));

            // Like the SCOPE check, this inspects only the top Dc_System4 folder, not its
            // contents.
            if (HasExplicitAllowRule(strScopeData, sidEveryone))
            {
                WriteLog("警告: Dc_System4 に Everyone の明示 ACE が残っている: " + strScopeData);
            }
        }

        /// <summary>
        /// 旧 SELECT_FIELD.XML を削除する。
        /// </summary>
        private void DeleteLegacySelectFieldXml(string sInstallFolder)
        {
            if (string.IsNullOrEmpty(sInstallFolder))
            {
                WriteLog("インストール先が不明なため旧 SELECT_FIELD.XML の削除をスキップした。");
                return;
            }

            // Doubled backslashes are collapsed and trailing ones trimmed. For example, "C:\App\\"
            // becomes "C:\App\" and then "C:\App", giving "C:\App\Files\SELECT_FIELD.XML".
            string strXmlPath = Path.Combine(sInstallFolder.Replace(@"\\", @"\").TrimEnd('\\'), @"Files\SELECT_FIELD.XML");

            if (!File.Exists(strXmlPath))
            {
                WriteLog("旧 SELECT_FIELD.XML は存在しないため削除不要: " + strXmlPath);
                return;
            }

            try
            {
                // Clearing attributes such as read-only is needed because File.Delete refuses
                // read-only files.
                File.SetAttributes(strXmlPath, FileAttributes.Normal);
            }
            catch (Exception)
            {
                // 属性変更に失敗しても削除は続ける（削除権限の判定自体は削除呼出しで行われる）
            }

            // Any exception here goes up to the catch in Commit, which logs it.
            File.Delete(strXmlPath);
            WriteLog("旧 SELECT_FIELD.XML を削除した: " + strXmlPath);
        }

        /// <summary>
        /// 指定フォルダに Authenticated Users の Modify をコンテナ継承付きで直接付与する。
        /// </summary>
        /// <param name="sFolder">対象フォルダ</param>
        private void GrantAuthenticatedUsersModify(string sFolder)
        {
            DirectoryInfo di = new DirectoryInfo(sFolder);
            DirectorySecurity sec = di.GetAccessControl();

            SecurityIdentifier sidAuthenticatedUsers =
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);

            FileSystemAccessRule rule = new FileSystemAccessRule(
                sidAuthenticatedUsers,
                FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);

            sec.AddAccessRule(rule);  // 冪等: 同一内容の ACE は複数回適用しても 1 件
            // The rule added above changes only the in-memory copy; this call writes the DACL back
            // to the folder.
            di.SetAccessControl(sec);
        }

        /// <summary>
        /// 継承を除いた明示 ACE があるか判定する。継承で乗っているだけでは対象外。
        /// </summary>
        /// <param name="sFolder">対象フォルダ</param>
        /// <param name="sid">判定に使う SID</param>
        private bool HasExplicitAllowRule(string sFolder, SecurityIdentifier sid)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(sFolder);
                // The arguments ask for explicit rules only, with no inherited ones, and translate
                // identities to SIDs so Equals compares SIDs directly.
                AuthorizationRuleCollection rules = di.GetAccessControl().GetAccessRules(true, false, typeof(SecurityIdentifier));

                foreach (FileSystemAccessRule rule in rules)
                {
                    // （同じ SID を表す定数が複数あるので文字列ではなく SID で比較する）
                    if (rule.IdentityReference.Equals(sid) &&
                        rule.AccessControlType == AccessControlType.Allow &&
                        !rule.IsInherited)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the method returns false. At the pre-check that means the fix is
                // skipped, and at a post-check that no warning is written.
                WriteLog("ACL 判定で例外(" + sFolder + "): " + ex.Message);
                // 判定できなくても呼出し側の処理（是正・検証）は続ける
            }

            return false;
        }

        /// <summary>
        /// icacls.exe を実行する。外部コマンドの失敗は例外で上がらないので、
        /// 終了コードとエラー出力をログに出す。
        /// </summary>
        /// <param name="sFolder">対象フォルダ（引用符で囲んで渡す）</param>
        /// <param name="sOption">icacls のオプション部分</param>
        private void RunIcacls(string sFolder, string sOption)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = Path.Combine(Environment.SystemDirectory, "icacls.exe");
            // The path is quoted and the options follow after a space. For example:
            // "C:\ProgramData\SCOPE" /inheritance:e /remove:g *S-1-1-0. The leading * tells icacls
            // that the trustee is a SID.
            psi.Arguments = "\"" + sFolder.TrimEnd('\\') + "\" " + sOption;
            // Shell execute must be off for stdout and stderr to be redirected.
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;

            using (Process p = Process.Start(psi))
            {
                // Both streams are read to the end before WaitForExit, stderr alongside stdout,
                // so icacls never blocks on a full pipe buffer that is not being drained.
                Task<string> errorTask = p.StandardError.ReadToEndAsync();
                string outputText = p.StandardOutput.ReadToEnd();
                string errorText = errorTask.Result;
                p.WaitForExit();

                // A non-zero exit code is only logged, not thrown. Callers rely on the
                // HasExplicitAllowRule re-check to notice a change that did not take effect.
                WriteLog("icacls " + psi.Arguments + " -> ExitCode=" + p.ExitCode + "\r\n" +
                         outputText + errorText);
            }
        }

        /// <summary>
        /// ログ用に ACL を文字列化する。是正先が正しいかの判定に使うだけ。
        /// </summary>
        /// <param name="sFolder">対象フォルダ</param>
        private string GetAclText(string sFolder)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                DirectorySecurity sec = new DirectoryInfo(sFolder).GetAccessControl();

                // False here means inheritance is enabled, which is what /inheritance:e should
                // leave behind.
                sb.AppendLine("  継承の保護(Protected) = " + sec.AreAccessRulesProtected);

                // Unlike HasExplicitAllowRule, this lists inherited entries too, with account
                // names for readability. Any exception, such as a SID that cannot be translated,
                // replaces the whole dump with the failure text.
                foreach (FileSystemAccessRule rule in sec.GetAccessRules(true, true, typeof(NTAccount)))
                {
                    sb.AppendLine("  " + rule.IdentityReference.Value + " / " +
                                  rule.AccessControlType + " / " +
                                  rule.FileSystemRights + " / 継承=" + rule.IsInherited);
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                return "  (取得失敗: " + ex.Message + ")";
            }
        }

        /// <summary>
        /// 実行ユーザ名を返す。Commit が System で動いているか別ユーザで動いているかで
        /// ログの読み方が変わるので記録しておく。
        /// </summary>
        private string GetCurrentUserName()
        {
            try
            {
                // Returns a domain-qualified name such as NT AUTHORITY\SYSTEM, which the Commit
                // header records.
                return WindowsIdentity.GetCurrent().Name;
            }
            catch (Exception)
            {
                return "(不明)";
            }
        }

        /// <summary>
        /// ACL 是正の実行結果を %TEMP%\Dc_System4_install_acl.log に追記する。
        /// msiexec はサイレントなのでダイアログで見られず、
        /// ここに書いておかないと原因が追えない。
        /// </summary>
        /// <param name="sMessage">記録する内容</param>
        private void WriteLog(string sMessage)
        {
            try
            {
                // The temp path comes from the running process's environment, so the log's
                // location depends on which account runs Commit.
                string strLogPath = Path.Combine(Path.GetTempPath(), S_LOG_NAME);

                // AppendAllText creates the file if it is missing. UTF-8 keeps the Japanese
                // messages intact. Each line gets a "yyyy/MM/dd HH:mm:ss" local-time prefix.
                File.AppendAllText(strLogPath,
                    DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " " + sMessage + "\r\n",
                    Encoding.UTF8);
            }
            catch (Exception)
            {
                // ログが書けなくてもインストールは止めない
            }
        }

        #endregion
    }
}
