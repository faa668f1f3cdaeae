/*
 * Drops an object from where it stands onto the floor below it and animates the drop. Start
 * records the local start point and gets a target from FallToGround; Update then calls
 * FallWithCurve each frame until fallTime reaches 1, lerping between the two local points along
 * one of two shared game curves. Calling Start again restarts the fall from the current spot.
 */
using System;
using UnityEngine;

namespace FallingStaticObject
{
    internal class FallingObject : MonoBehaviour
    {
        public Vector3 targetFloorPosition;
        private float fallTime;
        public float verticalOffset;
        private Vector3 startFallingPosition;

        public void Start()
        {
            startFallingPosition = transform.localPosition;
            FallToGround(false);
        }

        public void Update()
        {
            if (fallTime < 1)
            {
                FallWithCurve();
            }
        }

        public void FallToGround(bool randomizePosition = false)
        {
            fallTime = 0.0f;

            // Casts straight down up to 80 units, ignoring triggers; if nothing is hit the target
            // is the current local position, so the object stays put.
            if (Physics.Raycast(transform.position, Vector3.down, out var hitInfo, 80f, 268437760, QueryTriggerInteraction.Ignore))
            {
                targetFloorPosition = hitInfo.point + verticalOffset * Vector3.up;
                if (transform.parent != null)
                {
                    // Converted to the parent's space because FallWithCurve writes localPosition.
                    targetFloorPosition = transform.parent.InverseTransformPoint(targetFloorPosition);
                }
            }
            else
            {
                targetFloorPosition = transform.localPosition;
            }

            if (randomizePosition)
            {
                targetFloorPosition += new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 0.0f, UnityEngine.Random.Range(-0.5f, 0.5f));
            }

        }

        // here is the actual falling movement when dropping objects
        public virtual void FallWithCurve()
        {
            float distance = startFallingPosition.y - targetFloorPosition.y;
            // Drops of more than 5 units use the no-bounce curve; shorter ones use the curve that
            // bounces.
            if (distance > 5)
            {
                transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition,
                StartOfRound.Instance.objectFallToGroundCurveNoBounce.Evaluate(fallTime));
            } else
            {
                transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition,
                StartOfRound.Instance.objectFallToGroundCurve.Evaluate(fallTime));
            }

            // The step scales inversely with height, so a fall takes distance/6 seconds: from 12
            // units above, fallTime reaches 1 after 2 s. Abs keeps the step positive when the
            // target is higher than the start.
            fallTime += Mathf.Abs(Time.deltaTime * 6 / distance);
        }

    }
}
