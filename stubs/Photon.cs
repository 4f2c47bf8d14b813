/*
 * Stand-in for Photon PUN, the game's networking library, which no registry serves. There is no
 * network: the host says whether this player is in a room and is the master client, an RPC sent
 * to others is printed with its arguments (RpcTarget.All also runs it here), and the host hands
 * an incoming RPC to a PhotonView with Receive.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }

        public static bool IsMasterClient { get; set; }

        /// <summary>
        /// The room's clock; here the engine's.
        /// </summary>
        public static double Time => Engine.Clock;
    }

    public class PhotonView : MonoBehaviour
    {
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            var args = parameters.Select(p => p is float || p is double ? ((IFormattable)p).ToString("0.###", CultureInfo.InvariantCulture) : p?.ToString());
            Console.WriteLine($"[Photon] RPC {methodName}({string.Join(", ", args)}) -> {target}");

            if (target == RpcTarget.All)
                Receive(methodName, parameters);
        }

        /// <summary>
        /// An RPC from the network: runs the [PunRPC] method of that name on this object's
        /// behaviours, with the arguments converted to its parameter types.
        /// </summary>
        public void Receive(string methodName, params object[] parameters)
        {
            foreach (var behaviour in gameObject.Components.OfType<MonoBehaviour>().ToList())
            {
                var method = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null || method.GetCustomAttribute<PunRPC>() == null)
                    continue;

                var types = method.GetParameters().Select(p => p.ParameterType).ToArray();
                if (types.Length != parameters.Length)
                    throw new ArgumentException($"{methodName} takes {types.Length} arguments");

                var args = parameters.Select((p, i) => Convert.ChangeType(p, types[i], CultureInfo.InvariantCulture)).ToArray();
                Engine.Invoke(() => method.Invoke(behaviour, args));
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
