using UnityEngine;

using CUCoreLib.Helpers;
using CUCoreLib.Networking;

namespace NewDescents;

/// A chewed gum applied to a limb: it adds to the limb's skin healing and
/// disinfects it.
internal static class VisceraeGumPoultice
{
	/// Added to the limb's skin heal amount.
	internal const float SkinHealAmount = 30f;

	/// How long the limb stays disinfected.
	internal const float DisinfectSeconds = 264f;

	/// Apply a CHEWED gum to `limb`: add skin healing, disinfect, and burn
	/// one use of the item.
	internal static void Apply(Limb limb, Item item)
	{
		// A used-up item or a limb without a body changes nothing.
		if (limb == null || item == null || limb.body == null
				|| item.condition <= 0f)
		{
			return;
		}

		// Added, so each use stacks on any healing already pending.
		limb.skinHealAmount += SkinHealAmount;
		limb.SetDisinfect(DisinfectSeconds);

		// One use in, one burn out: the next gum needs the next chewing.
		item.condition--;

		// The audible tell of a "spit it out".
		Sound.Play("goo",
			limb.body.transform.position, false, true, null, 1, 1, false,
			false);
	}
}
