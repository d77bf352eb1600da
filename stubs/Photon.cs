// Stand-in for Photon PUN 2 (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): a room the host
// sets up, and RPCs that run locally and are recorded. No networking.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Photon.Realtime
{
    using Photon.Pun;

    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }

        public bool IsLocal => PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == ActorNumber;
        public bool IsMasterClient => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;

        public Player(int actor, string nick)
        {
            ActorNumber = actor;
            NickName = nick;
        }

        public override string ToString() { return $"#{ActorNumber:00} '{NickName}'"; }
    }

    public class Room
    {
        internal readonly Dictionary<int, Player> Players = new Dictionary<int, Player>();

        public string Name { get; set; }
        public int MasterClientId { get; set; }
        public int PlayerCount => Players.Count;
    }
}

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Reading a key that is absent throws KeyNotFoundException here, because the Dictionary
    /// indexer is inherited unchanged. Photon's own Hashtable returns null instead.
    /// </summary>
    public class Hashtable : Dictionary<object, object>
    {
    }
}

namespace Photon.Pun
{
    // Inside the namespace, so the game's global Player class does not shadow Photon's.
    using Photon.Realtime;

    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered,
        AllViaServer
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public struct PhotonMessageInfo
    {
        public Player Sender { get; }
        public double SentServerTime { get; }
        public PhotonView photonView { get; }

        public PhotonMessageInfo(Player sender, double sentServerTime = 0, PhotonView view = null)
        {
            Sender = sender;
            SentServerTime = sentServerTime;
            photonView = view;
        }
    }

    // Host side: one RPC the plug-in asked a view to send.
    public sealed record SentRpc(PhotonView View, string Method, RpcTarget Target, object[] Args);

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        static readonly List<PhotonView> Live = new List<PhotonView>();
        static int _nextId;

        public int ViewID { get; set; }
        public int OwnerActorNr { get; set; }
        public bool IsMine => PhotonNetwork.LocalPlayer != null && OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        void Awake()
        {
            if (ViewID == 0) ViewID = ++_nextId;
            Live.RemoveAll(v => v == null);
            Live.Add(this);
        }

        internal static PhotonView Find(int viewId)
        {
            foreach (var v in Live)
            {
                if (v != null && v.ViewID == viewId) return v;
            }
            return null;
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters ??= new object[0];
            PhotonNetwork.SentRpcs.Add(new SentRpc(this, methodName, target, parameters));
            bool local = target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.AllViaServer
                || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            if (local) Execute(methodName, parameters, PhotonNetwork.LocalPlayer);
        }

        // Runs every [PunRPC] method of that name whose parameters fit, on each MonoBehaviour of
        // this GameObject, as Photon does on receipt.
        void Execute(string methodName, object[] args, Player sender)
        {
            int calls = 0;
            foreach (var mb in gameObject.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true))
            {
                if (mb == null || mb.gameObject != gameObject) continue;
                foreach (var m in RpcMethods(mb.GetType(), methodName))
                {
                    object[] callArgs = Fit(m.GetParameters(), args, sender);
                    if (callArgs == null) continue;
                    calls++;
                    try { m.Invoke(mb, callArgs); }
                    catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                }
            }
            if (calls == 0)
            {
                string types = string.Join(", ", args.Select(a => a == null ? "null" : a.GetType().Name));
                // A missing or mismatched RPC is written to the standard error stream here. Photon
                // reports it through Unity's log as an error.
                Console.Error.WriteLine($"PhotonView with ID {ViewID} has no [PunRPC] method \"{methodName}\" that takes {args.Length} argument(s): {types}");
            }
        }

        static IEnumerable<MethodInfo> RpcMethods(Type t, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            var seen = new HashSet<string>();
            for (; t != null && t != typeof(UnityEngine.MonoBehaviour); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(flags))
                {
                    if (m.Name != name || !m.IsDefined(typeof(PunRPC), true)) continue;
                    // An override is found once, on the most derived type.
                    string sig = string.Join(",", m.GetParameters().Select(p => p.ParameterType.FullName));
                    if (seen.Add(sig)) yield return m;
                }
            }
        }

        object[] Fit(ParameterInfo[] ps, object[] args, Player sender)
        {
            object[] call = args;
            if (ps.Length == args.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo))
            {
                call = new object[ps.Length];
                Array.Copy(args, call, args.Length);
                call[ps.Length - 1] = new PhotonMessageInfo(sender, PhotonNetwork.Time, this);
            }
            if (ps.Length != call.Length) return null;
            for (int i = 0; i < ps.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                if (call[i] == null ? pt.IsValueType && Nullable.GetUnderlyingType(pt) == null : !pt.IsInstanceOfType(call[i]))
                    return null;
            }
            return call;
        }
    }

    public class MonoBehaviourPun : UnityEngine.MonoBehaviour
    {
        PhotonView _view;

        public PhotonView photonView
        {
            get
            {
                if (_view == null) _view = GetComponent<PhotonView>();
                return _view;
            }
        }
    }

    public static class PhotonNetwork
    {
        static Player _local = new Player(-1, string.Empty);

        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer => _local;
        public static bool IsMasterClient => InRoom && _local.ActorNumber == CurrentRoom.MasterClientId;
        /// <summary>
        /// This is Unity's local game clock. So SentServerTime in PhotonMessageInfo is local time
        /// here, whereas Photon's PhotonNetwork.Time is the synchronized server time.
        /// </summary>
        public static double Time => UnityEngine.Time.time;

        public static Player[] PlayerList
        {
            get { return InRoom ? CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : new Player[0]; }
        }

        public static PhotonView GetPhotonView(int viewID) { return PhotonView.Find(viewID); }

        // ---- host side ----

        // Every RPC the plug-in asked to send, in order.
        public static readonly List<SentRpc> SentRpcs = new List<SentRpc>();

        // A room with actors 1..players named "Player1".., the local one and the master as given.
        public static void SetupRoom(int players, int localActor = 1, int masterActor = 1)
        {
            CurrentRoom = new Room { Name = "StandInRoom", MasterClientId = masterActor };
            for (int i = 1; i <= players; i++) CurrentRoom.Players[i] = new Player(i, "Player" + i);
            if (!CurrentRoom.Players.TryGetValue(localActor, out _local))
            {
                _local = new Player(localActor, "Player" + localActor);
                CurrentRoom.Players[localActor] = _local;
            }
        }

        public static Player AddPlayer(int actor, string nick)
        {
            if (!InRoom) throw new InvalidOperationException("No room; call SetupRoom first");
            var p = new Player(actor, nick);
            CurrentRoom.Players[actor] = p;
            return p;
        }

        // Removes a player; the lowest remaining actor becomes master if the master left. The
        // local player leaving leaves the room.
        public static void Leave(int actor)
        {
            if (!InRoom) return;
            if (actor == _local.ActorNumber)
            {
                CurrentRoom = null;
                _local = new Player(-1, _local.NickName);
                return;
            }
            CurrentRoom.Players.Remove(actor);
            if (CurrentRoom.MasterClientId == actor && CurrentRoom.Players.Count > 0)
                CurrentRoom.MasterClientId = CurrentRoom.Players.Keys.Min();
        }

        public static void ResetNetwork()
        {
            CurrentRoom = null;
            _local = new Player(-1, string.Empty);
            SentRpcs.Clear();
        }
    }
}
