// Stand-in for PUN 2's networked-object pieces (Photon.Pun): PhotonView with its owner and RPC (calls the
// [PunRPC] methods of that name on the view's GameObject), PunRPC and RpcTarget.
using System;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public enum RpcTarget
    {
        All = 0,
    }

    public class PhotonView : MonoBehaviour
    {
        /// <summary>Actor number of the owning player; the host (world builder) sets it.</summary>
        public int OwnerActorNr { get; set; }

        /// <summary>The owning player while it is in the current room, else null.</summary>
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);

        /// <summary>
        /// Runs the call here at once (every target includes this client): each component on this
        /// GameObject with a [PunRPC] method of that name taking these arguments gets it called.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            object[] arguments = parameters ?? Array.Empty<object>();
            bool found = false;
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                MethodInfo method = FindRpc(behaviour.GetType(), methodName, arguments);
                if (method == null)
                {
                    continue;
                }

                found = true;
                try
                {
                    method.Invoke(behaviour, arguments);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }

            if (!found)
            {
                Debug.LogError($"PhotonView: RPC method '{methodName}' not found on {gameObject.name}");
            }
        }

        private static MethodInfo FindRpc(Type type, string methodName, object[] arguments)
        {
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethods(Flags).FirstOrDefault(m => m.Name == methodName
                    && m.IsDefined(typeof(PunRPC), true) && Accepts(m.GetParameters(), arguments));
                if (method != null)
                {
                    return method;
                }
            }

            return null;
        }

        private static bool Accepts(ParameterInfo[] parameters, object[] arguments)
        {
            if (parameters.Length != arguments.Length)
            {
                return false;
            }

            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (arguments[i] == null ? type.IsValueType && Nullable.GetUnderlyingType(type) == null : !type.IsInstanceOfType(arguments[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
