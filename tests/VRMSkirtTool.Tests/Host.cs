using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VRMSkirtTool.Tests
{
    /// <summary>Runs the editor host in this process, each run from an empty scene, and returns what it printed.</summary>
    static class Host
    {
        public const string Sample = "sample-bones.txt";
        public const string AutoFind = "click:シーン内のモデルを自動で探す";
        public const string Collect = "click:足の付け根の設定を読み込む";
        public const string Defaults = "click:パーツを自動認識して、仮設定する";
        public const string SpringBoneGroup = "click:【-】SpringBone設定";
        public const string ParameterGroup = "click:【-】SpringBoneパラメーター設定";
        public const string Make = "click:SpringBoneに追加したコライダーの設定を行う";
        /// <summary>The sample avatar found, its skirt collected and the defaults applied.</summary>
        public static readonly string[] Prepared = { "--bones", Sample, AutoFind, Collect, Defaults };

        public static string Run(params object[] args) => Run(null, args);

        public static string Run(Action<GameObject> prepare, params object[] args)
        {
            var output = new StringWriter();
            var flat = args.SelectMany(a => a is string[] many ? many : new[] { (string)a }).ToArray();
            EditorHost.Program.Run(flat, output, prepare);
            return output.ToString();
        }

        /// <summary>What the pass of that action printed (its last pass, when the action repeats).</summary>
        public static string PassOf(string output, string action)
        {
            int start = output.LastIndexOf("== " + action + "\n");
            Assert.True(start >= 0, "no pass " + action);
            int end = output.IndexOf("\n== ", start + 1);
            return output.Substring(start, end - start);
        }

        public static string TempFile(string text = "")
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }
    }
}
