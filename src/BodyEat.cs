using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace NewDescents
{
    /// <summary>
    /// Calls the game's <c>Body.Eat</c> by reflection, so that it works whether
    /// the game's overload takes a food type as a third argument or only the two
    /// floats.
    /// </summary>
    internal static class BodyEat
    {
        // The instance Eat method with the most parameters the game declares.
        internal static readonly MethodInfo Method = AccessTools
            .GetDeclaredMethods(typeof(Body))
            .Where(m => m.Name == "Eat" && !m.IsStatic)
            .OrderByDescending(m => m.GetParameters().Length)
            .FirstOrDefault();

        internal static void Invoke(Body body, float hungerAmount, float weightGain, int foodType)
        {
            // With no instance Eat found, every call does nothing and logs nothing.
            if (body == null || Method == null)
            {
                return;
            }
            // Which argument list is built depends only on the parameter count of the method
            // picked once, when the class is first used.
            var parameterCount = Method.GetParameters().Length;
            // The food type is passed only where the game's method takes it.
            object[] args = parameterCount >= 3
                ? new object[] { hungerAmount, weightGain, foodType }
                : new object[] { hungerAmount, weightGain };
            // An exception thrown inside Eat reaches the caller wrapped in a
            // TargetInvocationException.
            Method.Invoke(body, args);
        }
    }
}
