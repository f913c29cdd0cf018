using UnityEngine;

using CUCoreLib.Networking;
using CUCoreLib.Registries;

namespace NewDescents;

/// Grafts an eye back into a head that has lost one, at a cost in flesh,
/// blood and infection on that head.
internal static class VisceraeEyeGraft
{
	/// The graft's skin / muscle cost on the host limb.
	internal const float SkinLoss = 50f;

	internal const float MuscleLoss = 50f;

	/// The graft never takes the limb's skin / muscle below these.
	internal const float SkinFloor = 10f;

	internal const float MuscleFloor = 30f;

	/// The bleed the cut adds.
	internal const float EyeBleed = 40f;

	/// The infection the grafted limb starts with.
	internal const float InfectionStart = 50f;

	/// The refusal when the limb is not a head.
	private const string WrongLimbKey = "visceraeyegraftlimb";

	private const string WrongLimbLine = "It would have to go into an eye.";

	/// The refusal when the head's eyes are still there.
	private const string WholeKey = "visceraeyegraftwhole";

	private const string WholeLine = "Both my eyes are fine.";

	/// Graft an eye INTO the head. Only a head that has lost an eye takes it;
	/// anything else gets a refusal line and keeps the item.
	internal static void Graft(Limb limb, Item item)
	{
		// An item with no condition left does nothing, not even a refusal.
		if (limb == null || item == null || limb.body == null
				|| item.condition <= 0f)
		{
			return;
		}

		Body body = limb.body;

		// PLACEMENT: the head only. No item is consumed and no state changes.
		if (!limb.isHead)
		{
			// Refused before any cost, so a wrong placement is free.
			Refuse(body, WrongLimbKey, WrongLimbLine);

			return;
		}

		// The head has to be missing something to get back.
		if (!body.eyeGone && !body.bothEyesGone)
		{
			Refuse(body, WholeKey, WholeLine);

			return;
		}

		VisceraeAssimilation.AddUpTo(body, 50f, 95f);

		// COST on the graft: flesh lost on THIS limb, floored.
		limb.skinHealth = Mathf.Max(SkinFloor, limb.skinHealth - SkinLoss);
		limb.muscleHealth = Mathf.Max(MuscleFloor,
			limb.muscleHealth - MuscleLoss);
		limb.bleedAmount += EyeBleed;

		limb.infected = true;
		// Set, not added, so any existing infection amount is replaced by 50.
		limb.infectionAmount = InfectionStart;

		// RESTORATION - exactly one eye.
		if (body.bothEyesGone)
		{
			body.bothEyesGone = false;
		}
		else
		{
			body.eyeGone = false;
		}

		// The item burns once per use.
		item.condition--;

		Sound.Play("gore",
			(Vector2) body.transform.position, false, true, null, 1, 1, false,
			false);
		Sound.Play("disfigure",
			(Vector2) body.transform.position, true, true, null, 1, 1, false,
			false);
	}

	/// The refusal, spoken by the body when it has a talker.
	private static void Refuse(Body body, string key, string line)
	{
		string text = LocaleRegistry.Get(key, line);

		if (body.talker != null)
		{
			body.talker.Talk(text, null, true, false);
		}
	}
}
