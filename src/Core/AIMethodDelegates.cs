/*
 * Binds four hidden BaseAI movement methods once, when the type is initialised, as open delegates
 * found by name and exact parameter list. The BaseAI instance is the first argument of each
 * delegate, followed by the method's own parameters. Callers can then invoke these methods on any
 * BaseAI without reflection on every call.
 */
using HarmonyLib;
using UnityEngine;

namespace VikingAI.Core
{
    public static class AIMethodDelegates
    {
        public delegate bool MoveToFn(BaseAI ai, float dt, Vector3 point, float dist, bool run);
        public delegate bool HavePathFn(BaseAI ai, Vector3 point);
        public delegate void LookAtFn(BaseAI ai, Vector3 point);
        public delegate void RandomMovementFn(BaseAI ai, float dt, Vector3 point, bool run);

        public static readonly MoveToFn MoveTo = AccessTools.MethodDelegate<MoveToFn>(AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
        public static readonly HavePathFn HavePath = AccessTools.MethodDelegate<HavePathFn>(AccessTools.Method(typeof(BaseAI), "HavePath", new[] { typeof(Vector3) }));
        public static readonly LookAtFn LookAt = AccessTools.MethodDelegate<LookAtFn>(AccessTools.Method(typeof(BaseAI), "LookAt", new[] { typeof(Vector3) }));
        public static readonly RandomMovementFn RandomMovement = AccessTools.MethodDelegate<RandomMovementFn>(AccessTools.Method(typeof(BaseAI), "RandomMovement", new[] { typeof(float), typeof(Vector3), typeof(bool) }));
    }
}
