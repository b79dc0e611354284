// msiexec の代わり: セットアップの Install / Commit カスタムアクションと同じ順で EventFunc を動かす。
// 使い方: Example.exe <インストール先> [<製品名>]（結果は %TEMP%\Dc_System4_install_acl.log を見る）
using System.Collections;
using System.Configuration.Install;

namespace InstallLib.Example
{
    public static class Program
    {
        /// <summary>
        /// カスタムアクションデータ /name と /dir を引数から渡し、Install と Commit を実行する。
        /// </summary>
        /// <param name="args">[0] インストール先、[1] 製品名（どちらも省略可）</param>
        public static void Main(string[] args)
        {
            EventFunc ef = new EventFunc();
            ef.Context = new InstallContext();

            if (args.Length > 0)
            {
                ef.Context.Parameters["dir"] = args[0];
            }
            if (args.Length > 1)
            {
                ef.Context.Parameters["name"] = args[1];
            }

            // msiexec と同じく、Install と Commit で 1 つの保存状態を使う
            Hashtable state = new Hashtable();
            ef.Install(state);
            ef.Commit(state);
        }
    }
}
