// The editor host: a stand-in for the Unity editor (not Unity). It builds a scene with a humanoid avatar,
// opens the tool's window from its menu item, runs one window pass per action and prints what the editor
// would show, then the scene hierarchy.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UniHumanoid;
using UnityEditor;
using UnityEngine;
using VRM;

namespace EditorHost
{
    public static class Program
    {
        public const string MenuItemPath = "SolsaRex/VRMSkirtTool スカートの貫通対策設定 (VRM 0.x)";

        public static int Main(string[] args) => Run(args, Console.Out);

        /// <summary>Runs the host; prepare, if given, adds to the scene before the window opens.</summary>
        public static int Run(string[] args, TextWriter output, Action<GameObject> prepare = null)
        {
            EditorLoop.Out = output;
            EditorLoop.NewScene();
            var avatar = new GameObject("Avatar");
            avatar.AddComponent<Animator>();
            avatar.AddComponent<HumanPoseTransfer>();
            avatar.AddComponent<HumanBuilderTest>();
            var actions = new List<string>();
            string latest = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--bones":
                        AddBones(avatar.transform, args[++i]);
                        break;
                    case "--at":
                        avatar.transform.position = ParseVector(args[++i].Split(','));
                        break;
                    case "--prefab":
                        // --prefab marks the avatar with FlagAsPrefabInstance, a call the Unity
                        // PrefabUtility does not offer. Afterwards GetPrefabAssetType reports
                        // Regular for the avatar until it is unpacked.
                        PrefabUtility.FlagAsPrefabInstance(avatar);
                        break;
                    case "--latest":
                        latest = args[++i];
                        break;
                    default:
                        actions.Add(args[i]);
                        break;
                }
            }
            prepare?.Invoke(avatar);
            using (var page = latest == null ? null : new DistributionPage(latest))
            {
                // In the Unity editor the user picks the menu item; here the host runs it by its
                // path, and a path with no matching method is only printed.
                EditorLoop.Open(MenuItemPath);
                page?.WaitUntilAnswered();
                EditorLoop.Pass("open " + MenuItemPath);
                foreach (var action in actions)
                    EditorLoop.Do(action);
            }
            output.WriteLine("== scene");
            foreach (var root in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null))
                PrintHierarchy(root, output, "");
            EditorLoop.Do("close");
            return 0;
        }

        /// <summary>Lines "path x y z": an existing transform is moved to that local position, a new one is made under its parent.</summary>
        static void AddBones(Transform root, string file)
        {
            foreach (var line in File.ReadAllLines(file).Where(l => l.Trim() != ""))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var bone = root.Find(parts[0]);
                if (bone == null)
                {
                    int slash = parts[0].LastIndexOf('/');
                    bone = new GameObject(parts[0].Substring(slash + 1)).transform;
                    bone.SetParent(slash < 0 ? root : root.Find(parts[0].Substring(0, slash)), false);
                }
                bone.localPosition = ParseVector(parts.Skip(1).ToArray());
            }
        }

        static Vector3 ParseVector(string[] xyz)
        {
            var v = xyz.Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        static void PrintHierarchy(Transform transform, TextWriter output, string indent)
        {
            output.WriteLine(indent + transform.name + " " + transform.localPosition);
            foreach (var component in transform.GetComponents<Component>().Where(c => !(c is Transform)))
                output.WriteLine(indent + "  + " + Describe(component));
            foreach (Transform child in transform)
                PrintHierarchy(child, output, indent + "  ");
        }

        static string Describe(Component component)
        {
            string Name(UnityEngine.Object o) => o ? o.name : "None";
            string F(float f) => f.ToString(CultureInfo.InvariantCulture);
            switch (component)
            {
                case VRMSpringBone s:
                    return $"VRMSpringBone comment={s.m_comment} stiffness={F(s.m_stiffnessForce)} gravity={F(s.m_gravityPower)} drag={F(s.m_dragForce)} hitRadius={F(s.m_hitRadius)} center={Name(s.m_center)}"
                        + $" roots=[{string.Join(", ", s.RootBones.Select(Name))}] groups=[{string.Join(", ", s.ColliderGroups.Select(Name))}]";
                case VRMSpringBoneColliderGroup g:
                    return $"VRMSpringBoneColliderGroup colliders=[{string.Join(", ", g.Colliders.Select(c => c.Offset + " r=" + F(c.Radius)))}]";
                case Animator a:
                    return $"Animator avatar={Name(a.avatar)} controller={Name(a.runtimeAnimatorController)} state={a.playedState ?? "None"}";
                default:
                    return component.GetType().Name;
            }
        }

        /// <summary>
        /// Stand-in for the tool's distribution page: answers each request on 127.0.0.1 with a page that holds
        /// the given version, and is made the web proxy, so the window's request to its fixed URL comes here.
        /// </summary>
        sealed class DistributionPage : IDisposable
        {
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            readonly IWebProxy previousProxy = WebRequest.DefaultWebProxy;
            readonly ManualResetEventSlim answered = new ManualResetEventSlim();

            public DistributionPage(string version)
            {
                listener.Start();
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
                var body = Encoding.UTF8.GetBytes("<html><body>VRMSkirtTool " + version + "</body></html>");
                new Thread(() => Serve(body)) { IsBackground = true }.Start();
            }

            void Serve(byte[] body)
            {
                var buffer = new byte[4096];
                try
                {
                    while (true)
                    {
                        using var client = listener.AcceptTcpClient();
                        var stream = client.GetStream();
                        stream.ReadTimeout = 5000;
                        if (stream.Read(buffer, 0, buffer.Length) == 0)
                            continue;
                        var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(body, 0, body.Length);
                        try
                        {
                            // Returns once the client has read the page and closed the connection.
                            _ = stream.Read(buffer, 0, buffer.Length);
                        }
                        catch (IOException)
                        {
                        }
                        answered.Set();
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }

            /// <summary>Waits until the request is answered, and a moment more for its callback to read the page.</summary>
            public void WaitUntilAnswered()
            {
                answered.Wait(TimeSpan.FromSeconds(10));
                Thread.Sleep(200);
            }

            public void Dispose()
            {
                listener.Stop();
                WebRequest.DefaultWebProxy = previousProxy;
            }
        }
    }
}
