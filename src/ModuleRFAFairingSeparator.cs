/*
 * Detaches a stageable part from its parent and pushes it sideways. Staging (when the player has
 * it enabled), a right-click event and an action group all lead to Separate, which works only once
 * because the persistent separated flag stops any later call. Separate takes an outward direction
 * and a nose point from the bounds of the part's enabled renderers, decouples the part, and hands
 * both values to a coroutine. One physics step later the coroutine applies the impulse, split
 * between the nose and the centre of mass.
 */
using UnityEngine;

namespace RFAOne
{
    public class ModuleRFAFairingSeparator : PartModule
    {
        [KSPField]
        public float impulse = 1.5f;                  // shove applied to the fairing half
        [KSPField]
        public float topFraction = 0.4f;              // share applied at the nose

        [KSPField(isPersistant = true)]
        public bool separated;

        /// <summary>
        /// Once separated, the part no longer offers itself to staging.
        /// </summary>
        public override bool IsStageable() { return !separated; }
        public override bool StagingToggleEnabledEditor() { return true; }
        public override bool StagingToggleEnabledFlight() { return true; }
        public override string GetStagingEnableText() { return "Fairing: staging enabled"; }
        public override string GetStagingDisableText() { return "Fairing: staging disabled"; }

        public override void OnActive()
        {
            // With the player's staging toggle off, firing this stage leaves the fairing attached.
            if (stagingEnabled) Separate();
        }

        [KSPEvent(guiActive = true, guiName = "Jettison fairing")]
        public void JettisonEvent()
        {
            Separate();
        }

        [KSPAction("Jettison fairing")]
        public void JettisonAction(KSPActionParam p)
        {
            Separate();
        }

        public override void OnStart(StartState state)
        {
            // On reload the persistent flag hides the button for a part that has already
            // separated.
            Events["JettisonEvent"].active = !separated;
        }

        public override string GetInfo()
        {
            return "Separates sideways when staged.";
        }

        private void Separate()
        {
            // Does nothing on a repeat call, outside the flight scene, or when there is no parent
            // to come away from.
            if (separated || !HighLogic.LoadedSceneIsFlight || part.parent == null) return;
            separated = true;
            Events["JettisonEvent"].active = false;

            // outward direction and nose point come from the renderer bounds and the part transform
            Vector3 up = part.transform.up;
            Bounds b = new Bounds(part.transform.position, Vector3.zero);
            bool any = false;
            foreach (Renderer r in part.GetComponentsInChildren<Renderer>())
                if (r.enabled)
                {
                    if (!any) { b = r.bounds; any = true; }
                    else b.Encapsulate(r.bounds);
                }
            // The offset from the part origin to the visible mesh centre is flattened onto the
            // plane across the part axis, so a half shell sitting off to one side yields a
            // direction pointing away from the centreline.
            Vector3 outward = Vector3.ProjectOnPlane(b.center - part.transform.position, up);
            // A mesh centred on the axis gives no usable offset, so the part's right axis is used
            // instead.
            if (outward.sqrMagnitude < 1e-6f) outward = part.transform.right;
            outward.Normalize();
            Vector3 absAxis = new Vector3(Mathf.Abs(up.x), Mathf.Abs(up.y), Mathf.Abs(up.z));
            // This is the half-height of the box along the part axis; for example, extents (1,3,1)
            // with up (0,1,0) give 3.
            float half = Vector3.Dot(b.extents, absAxis);
            // The nose is stored in local coordinates so it still marks the nose after the part
            // has moved during the wait.
            Vector3 top = part.transform.InverseTransformPoint(b.center + half * up);

            FXGroup fx = part.findFxGroup("decouple");
            if (fx != null) fx.Burst();
            part.decouple(0f);

            // Direction and nose are measured before the step in which the part flies free.
            StartCoroutine(Push(outward, top));
        }

        // runs one fixed step after the part has been decoupled, then pushes the fairing
        // sideways, partly at the nose
        private System.Collections.IEnumerator Push(Vector3 outward, Vector3 topLocal)
        {
            yield return new WaitForFixedUpdate();
            Rigidbody rb = part.Rigidbody;
            // If the part has no rigidbody after the wait, it gets no push.
            if (rb == null) yield break;
            Vector3 top = part.transform.TransformPoint(topLocal);
            // With the defaults 1.5 and 0.4, 0.6 is applied at the nose and 0.9 at the centre of
            // mass, so the off-centre share also tips the nose outward.
            rb.AddForceAtPosition(outward * impulse * topFraction, top, ForceMode.Impulse);
            rb.AddForce(outward * impulse * (1f - topFraction), ForceMode.Impulse);
        }
    }
}
