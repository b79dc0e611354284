/*
 * These tests run EventFunc the way setup does, calling Install and then Commit with one shared
 * state table. They then check the log it writes in the temp folder and the files left in the
 * install folder. RunCommit clears that log first, so each call returns only its own run's text.
 * The third test puts a shell script named icacls.exe first on PATH so that Commit runs it instead
 * of the real command.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace InstallLib.Tests
{
    /// <summary>
    /// EventFunc をセットアップと同じ手順（Install → Commit）で動かし、ログと結果を確かめる。
    /// ログファイルは 1 つなので、テストはこのクラスにまとめて同時に走らせない。
    /// </summary>
    public class EventFuncTests
    {
        /// <summary>
        /// Every RunCommit call reads this same file back whole, so two runs at once would mix
        /// their text.
        /// </summary>
        private static readonly string S_LOG_PATH =
            Path.Combine(Path.GetTempPath(), "Dc_System4_install_acl.log");

        /// <summary>
        /// カスタムアクションデータを渡して Commit まで実行し、書かれたログを返す。
        /// </summary>
        /// <param name="sDir">dir の値（null なら渡さない）</param>
        private static string RunCommit(string sDir)
        {
            // File.Delete does nothing when the file is absent, so the first run needs no check.
            File.Delete(S_LOG_PATH);

            EventFunc ef = new EventFunc();
            ef.Context = new InstallContext();
            ef.Context.Parameters["name"] = "TestProduct";
            if (sDir != null)
            {
                ef.Context.Parameters["dir"] = sDir;
            }

            // Anything Install saves in this table is visible to Commit, as with msiexec.
            Hashtable state = new Hashtable();
            ef.Install(state);
            ef.Commit(state);

            // This read throws if Commit wrote no log, which fails the test.
            return File.ReadAllText(S_LOG_PATH);
        }

        /// <summary>
        /// Files フォルダを持つ新しいインストール先を一時フォルダに作る。
        /// </summary>
        private static string NewInstallFolder()
        {
            // A random name gives each test a fresh folder, and callers remove it themselves when
            // done.
            string strDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(strDir, "Files"));
            return strDir;
        }

        [Fact]
        public void Commit_DeletesReadOnlyLegacySelectFieldXml()
        {
            string strDir = NewInstallFolder();
            string strXml = Path.Combine(strDir, "Files", "SELECT_FIELD.XML");
            string strOther = Path.Combine(strDir, "Files", "OTHER.XML");
            File.WriteAllText(strXml, "<old/>");
            File.WriteAllText(strOther, "<keep/>");
            // The read-only flag checks that Commit still removes the file when it has that
            // attribute.
            File.SetAttributes(strXml, FileAttributes.ReadOnly);

            // セットアップは TARGETDIR を末尾 \ 付きで渡す
            string strLog = RunCommit(strDir + "\\");

            // OTHER.XML must survive, so only the one named file is removed.
            Assert.False(File.Exists(strXml));
            Assert.True(File.Exists(strOther));
            Assert.Contains("==== Commit 開始 (実行ユーザ: ", strLog);
            // The log shows TARGETDIR exactly as passed, trailing backslash included, ended by
            // CRLF.
            Assert.Contains("TARGETDIR = " + strDir + "\\\r\n", strLog);
            Assert.Contains("旧 SELECT_FIELD.XML を削除した: ", strLog);
            Assert.EndsWith("==== Commit 終了 ====\r\n", strLog);
            Directory.Delete(strDir, true);
        }

        [Fact]
        public void Commit_LogsSkips()
        {
            // With no dir set, TARGETDIR is logged as (Nothing) and both folder steps are skipped.
            string strLog = RunCommit(null);
            Assert.Contains("TARGETDIR = (Nothing)", strLog);
            Assert.Contains("インストール先フォルダが存在しないため ACL 是正をスキップした。", strLog);
            Assert.Contains("インストール先が不明なため旧 SELECT_FIELD.XML の削除をスキップした。", strLog);
            Assert.EndsWith("==== Commit 終了 ====\r\n", strLog);

            string strDir = NewInstallFolder();
            // This folder has Files but no XML, so the "not present" message is expected instead.
            strLog = RunCommit(strDir);
            Assert.Contains("旧 SELECT_FIELD.XML は存在しないため削除不要: ", strLog);
            Assert.EndsWith("==== Commit 終了 ====\r\n", strLog);
            Directory.Delete(strDir, true);
        }

        [Fact]
        public void Commit_RepairsScopeDespiteLargeIcaclsErrorOutput()
        {
            // Mono では CommonApplicationData が /usr/share、SystemDirectory が空なので PATH 上の
            // icacls.exe が呼ばれる。再帰実行で多くのファイルが失敗したときのようにエラーを大量に出す。
            string strScope = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SCOPE");
            string strData = Path.Combine(strScope, "Dc_System4");
            string strBin = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string strIcacls = Path.Combine(strBin, "icacls.exe");
            string strPath = Environment.GetEnvironmentVariable("PATH");
            Directory.CreateDirectory(strData);
            Directory.CreateDirectory(strBin);
            // The script writes 20000 error lines to stderr, one line to stdout, and exits 0. A
            // child process that fills its stderr pipe blocks until that pipe is read.
            File.WriteAllText(strIcacls, "#!/bin/sh\nyes 'Access is denied.' | head -n 20000 >&2\necho done\n");
            Process.Start("chmod", "+x " + strIcacls).WaitForExit();
            // PATH entries are joined with ':' in the Unix style, so this script is found before
            // any other icacls.exe.
            Environment.SetEnvironmentVariable("PATH", strBin + ":" + strPath);
            try
            {
                // Running on a task lets a hang fail the 30-second Wait instead of blocking the
                // whole test run.
                Task<string> logTask = Task.Run(() => RunCommit(null));
                Assert.True(logTask.Wait(TimeSpan.FromSeconds(30)), "icacls の出力待ちで Commit が止まった");
                // The expected command turns inheritance on and removes grants for SID S-1-1-0
                // (Everyone). It applies recursively, continues past errors and runs quietly.
                Assert.Contains("icacls \"" + strData + "\" /inheritance:e /remove:g *S-1-1-0 /T /C /Q -> ExitCode=0", logTask.Result);
                Assert.EndsWith("==== Commit 終了 ====\r\n", logTask.Result);
            }
            finally
            {
                // PATH is restored and both folders are removed even when an assertion fails.
                Environment.SetEnvironmentVariable("PATH", strPath);
                Directory.Delete(strScope, true);
                Directory.Delete(strBin, true);
            }
        }
    }
}
