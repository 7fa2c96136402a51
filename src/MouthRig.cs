/*
 * Works out a kerbal's mouth from the head's bones and moves it. The constructor finds the bones
 * by name and is Ready only with the jaw, upper jaw, both corners and at least one lower-lip bone.
 * It measures the mouth's width and stores across, up and outward directions in the upper jaw's
 * frame so they follow the head. A trial 10° jaw turn settles which way the hinge axis opens the
 * mouth, and each lip bone gets a weight that falls off toward the corners. Pose turns the jaw and
 * shifts lip and corner bones by amounts scaled by width.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KerbalNews
{
    /// <summary>
    /// How the lip animation moves a kerbal's mouth, worked out from the
    /// head's bones: which bones make up which lip, the mouth's width and
    /// directions in the upper jaw's frame, and the axis the lower jaw turns
    /// about to open. Each pose starts again from the positions the bones
    /// had before it, unless something else has moved them since.
    /// </summary>
    internal sealed class MouthRig
    {
        public bool Ready { get; private set; }
        public string Said { get; private set; }

        /// <summary>
        /// JawMost is degrees at full open. The rest are fractions of the mouth's width.
        /// </summary>
        public float JawMost = 15f, Drop = 0.06f, Lift = 0.03f,
                     Out = 0.07f, In = 0.04f, Forward = 0.05f, OpenIn = 0.01f;

        readonly Transform jaw, upper, left, right, lowMiddle;
        readonly List<Transform> upperLip = new List<Transform>(), lowerLip = new List<Transform>();
        /// <summary>
        /// Each lip bone's weight runs from 1 at the mouth's centre down to a floor of 0.15 at or
        /// past the corners.
        /// </summary>
        readonly Dictionary<Transform, float> share = new Dictionary<Transform, float>();
        /// <summary>
        /// basePlace holds a bone's local position before this rig's offset, and placed holds what
        /// the rig last wrote.
        /// </summary>
        readonly Dictionary<Transform, Vector3> basePlace = new Dictionary<Transform, Vector3>(), placed = new Dictionary<Transform, Vector3>();
        Quaternion jawBase, jawTurned;
        bool jawTurnedOnce;
        readonly Vector3 hinge, across, up, front;
        readonly float width;

        public MouthRig(Transform head)
        {
            foreach (var t in head.GetComponentsInChildren<Transform>(true))
            {
                string name = t.name;
                if (name == "bn_lowerJaw01") jaw = t;
                else if (name == "bn_upperJaw01") upper = t;
                else if (name == "bn_l_mouthCorner01") left = t;
                else if (name == "bn_r_mouthCorner01") right = t;
                else if (name.StartsWith("bn_l_mouthUp") || name.StartsWith("bn_r_mouthUp")) upperLip.Add(t);
                else if (name.StartsWith("bn_l_mouthLow") || name.StartsWith("bn_r_mouthLow")) lowerLip.Add(t);
                // This stands apart from the chain, so that bone is also in lowerLip through the
                // "bn_l_mouthLow" prefix.
                if (name == "bn_l_mouthLowMid_a01") lowMiddle = t;
            }
            Ready = jaw != null && upper != null && left != null && right != null && lowerLip.Count > 0;
            if (!Ready)
            {
                Said = "no mouth rig (jaw " + (jaw != null) + ", upper jaw " + (upper != null) + ", corners " + (left != null) + " " + (right != null) + ")";
                return;
            }
            var centre = (left.position + right.position) * 0.5f;
            var acrossNow = left.position - right.position;
            width = acrossNow.magnitude;
            // Dividing by at least 1e-6 avoids a division by zero if the corners coincide.
            acrossNow /= Mathf.Max(width, 1e-6f);
            // This removes the across part from the head's up so the two are perpendicular. If
            // nothing is left, world up is used.
            var standsUp = head.up - acrossNow * Vector3.Dot(head.up, acrossNow);
            standsUp = standsUp.sqrMagnitude > 1e-8f ? standsUp.normalized : Vector3.up;
            var outward = Vector3.Cross(acrossNow, standsUp);
            var middle = lowMiddle != null ? lowMiddle.position : centre;
            // Outward is flipped to point from the jaw bone toward the lower lip's middle, or the
            // mouth's centre when that bone is missing.
            if (Vector3.Dot(outward, middle - jaw.position) < 0f)
                outward = -outward;
            across = upper.InverseTransformDirection(acrossNow);
            up = upper.InverseTransformDirection(standsUp);
            front = upper.InverseTransformDirection(outward);
            var before = jaw.localRotation;
            var sideways = jaw.InverseTransformDirection(acrossNow);
            // The jaw is turned 10° to see where the lip middle goes, then restored. The hinge
            // sign is chosen so a positive turn does not raise it.
            jaw.localRotation = before * Quaternion.AngleAxis(10f, sideways);
            var after = lowMiddle != null ? lowMiddle.position : (left.position + right.position) * 0.5f;
            jaw.localRotation = before;
            hinge = Vector3.Dot(after - middle, standsUp) <= 0f ? sideways : -sideways;
            foreach (var lip in upperLip) share[lip] = Share(lip.position, centre, acrossNow);
            foreach (var lip in lowerLip) share[lip] = Share(lip.position, centre, acrossNow);
            Said = "mouth rig: " + upperLip.Count + " upper lip bones, " + lowerLip.Count + " lower, the jaw's hinge " + hinge.ToString("F2") + ", " + (width * 100f).ToString("F1") + " cm wide";
        }

        float Share(Vector3 at, Vector3 centre, Vector3 acrossNow)
        {
            // This gives 0 at the centre and 1 at a corner. Halfway out, 1 − 0.5^1.5 ≈ 0.65; at a
            // corner the result is clamped up to 0.15.
            float outside = Mathf.Abs(Vector3.Dot(at - centre, acrossNow)) / Mathf.Max(width * 0.5f, 1e-6f);
            return Mathf.Clamp(1f - Mathf.Pow(Mathf.Clamp01(outside), 1.5f), 0.15f, 1f);
        }

        public void Pose(float open, float bright)
        {
            if (!Ready)
                return;
            open = Mathf.Clamp01(open);
            // Negative bright gives tension, positive gives rounding, and zero gives neither.
            float tense = Mathf.Clamp01(-bright), rounded = Mathf.Clamp01(bright);
            var acrossNow = upper.TransformDirection(across);
            var standsUp = upper.TransformDirection(up);
            var outward = upper.TransformDirection(front);
            // The base is taken again on the first pose or when something else has rotated the
            // jaw. Otherwise the old base is reused so turns do not stack.
            if (!jawTurnedOnce || jaw.localRotation != jawTurned) jawBase = jaw.localRotation;
            // For example, open 0.5 with JawMost 15 turns the jaw 7.5°.
            jaw.localRotation = jawBase * Quaternion.AngleAxis(JawMost * open, hinge);
            jawTurned = jaw.localRotation;
            jawTurnedOnce = true;
            // With a 5 cm mouth, open 1 and weight 1, a lower-lip bone drops 0.06 × 0.05 = 3 mm.
            foreach (var lip in lowerLip) Place(lip, (-standsUp * (Drop * open) + outward * (Forward * tense)) * (share[lip] * width));
            foreach (var lip in upperLip) Place(lip, (standsUp * (Lift * open) + outward * (Forward * tense)) * (share[lip] * width));
            var centre = (left.position + right.position) * 0.5f;
            // Positive values move each corner away from the centre, negative toward it. Rounded 1
            // with open 0 gives +0.07; tense 1 with open 1 gives −0.05.
            float inward = Out * rounded - In * tense - OpenIn * open;
            Place(left, (Vector3.Dot(left.position - centre, acrossNow) >= 0f ? acrossNow : -acrossNow) * (inward * width));
            Place(right, (Vector3.Dot(right.position - centre, acrossNow) >= 0f ? acrossNow : -acrossNow) * (inward * width));
        }

        void Place(Transform b, Vector3 by)
        {
            Vector3 was;
            // The base is recaptured when the bone is new or its position differs from the last
            // write. This keeps repeated poses from adding up.
            if (!placed.TryGetValue(b, out was) || b.localPosition != was) basePlace[b] = b.localPosition;
            // InverseTransformVector turns the world offset into the parent's local space, scale
            // included.
            b.localPosition = basePlace[b] + b.parent.InverseTransformVector(by);
            placed[b] = b.localPosition;
        }
    }
}
