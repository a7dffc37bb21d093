/*
 * Helpers for figure copies. RootOf finds the body a renderer belongs to. Chain rebuilds a
 * transform's ancestry as empty objects under a new parent, shifted by an offset. CloseEyes forces
 * a player's eyelids shut through an Undo that records each previous value before changing it, so
 * disposing the Undo restores the avatar. CrackPath is a separate plain container.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelteRel
{
    // Hilfen für nachgebaute Figuren: Körper eines Knochens finden, Hierarchien
    // nachbauen und die Augenlider vorübergehend schließen.

    internal static class Figures
    {
        // Der Körper, zu dem ein hängender Knochen gehört
        public static Transform RootOf(Renderer r)
        {
            // A player's visuals take precedence over a named ancestor.
            var visuals = r.GetComponentInParent<PlayerAvatarVisuals>();
            if (visuals != null) return visuals.transform;
            // Otherwise it walks up from the renderer itself to the first object whose name has
            // the prefix, returning null if there is none.
            for (Transform t = r.transform; t != null; t = t.parent)
                if (t.name.StartsWith("SelteRel_Schlaefer_")) return t;
            return null;
        }

        // Den hängenden Teil einer Hierarchie nachbauen
        public static Transform Chain(Transform t, Transform root, Transform parent, Vector3 offset, Dictionary<Transform, Transform> map)
        {
            // map caches every copied source, so shared ancestors are built only once.
            if (map.TryGetValue(t, out Transform made)) return made;
            var c = new GameObject(t.name);
            // Only name and layer are carried over; the copies get no components.
            c.layer = t.gameObject.layer;
            // The chain's top, either the given root or a scene-level object, is placed in world
            // space at its position plus offset, with its world scale set as local scale.
            if (t == root || t.parent == null)
            {
                c.transform.SetParent(parent, false);
                c.transform.SetPositionAndRotation(t.position + offset, t.rotation);
                c.transform.localScale = t.lossyScale;
            }
            else
            {
                // Each lower level builds its parent copy first, then copies its local transform.
                // For root → a → b, one call creates three objects; a later call for a sibling of
                // b creates just one.
                c.transform.SetParent(Chain(t.parent, root, parent, offset, map), false);
                c.transform.localPosition = t.localPosition;
                c.transform.localRotation = t.localRotation;
                c.transform.localScale = t.localScale;
            }
            map[t] = c.transform;
            return c.transform;
        }

        // Stellt die Augenlider des Avatars auf geschlossen; Dispose setzt alles zurück
        public static IDisposable CloseEyes(PlayerAvatar avatar)
        {
            // An empty Undo is returned when nothing can be closed, so callers can always Dispose
            // the result.
            var undo = new Undo();
            PlayerExpression expr = avatar != null ? avatar.playerExpression : null;
            if (expr == null) return undo;
            int index = OutOfBodyController.EyesClosedIndex(avatar);
            if (index < 0 || expr.expressions == null || index >= expr.expressions.Count) return undo;
            EyeSettings left = expr.expressions[index].leftEye;
            EyeSettings right = expr.expressions[index].rightEye;
            // Both lids are forced visible at unit scale.
            undo.Active(expr.eyelidLeft);
            undo.Active(expr.eyelidRight);
            undo.Scale(expr.eyelidLeftScale, Vector3.one);
            undo.Scale(expr.eyelidRightScale, Vector3.one);
            // Closed-percent values are applied as degrees around X, and the lid angles as
            // rotations around Z.
            undo.Turn(expr.leftUpperEyelidRotationX, Quaternion.Euler(left.upperLidClosedPercent, 0f, 0f));
            undo.Turn(expr.leftLowerEyelidRotationX, Quaternion.Euler(left.lowerLidClosedPercent, 0f, 0f));
            undo.Turn(expr.rightUpperEyelidRotationX, Quaternion.Euler(right.upperLidClosedPercent, 0f, 0f));
            undo.Turn(expr.rightLowerEyelidRotationX, Quaternion.Euler(right.lowerLidClosedPercent, 0f, 0f));
            undo.Turn(expr.leftUpperEyeLidRotationZ, Quaternion.Euler(0f, 0f, left.upperLidAngle));
            undo.Turn(expr.rightUpperEyelidRotationZ, Quaternion.Euler(0f, 0f, right.upperLidAngle));
            undo.Turn(expr.leftLowerEyelidRotationZ, Quaternion.Euler(0f, 0f, left.lowerLidAngle));
            undo.Turn(expr.rightLowerEyelidRotationZ, Quaternion.Euler(0f, 0f, right.lowerLidAngle));
            return undo;
        }

        // Merkt sich jeden geänderten Wert und stellt ihn in umgekehrter Reihenfolge wieder her
        class Undo : IDisposable
        {
            readonly List<Action> back = new List<Action>();

            public void Active(GameObject g)
            {
                // Null targets are skipped and record nothing.
                if (g == null) return;
                bool was = g.activeSelf;
                back.Add(() => g.SetActive(was));
                g.SetActive(true);
            }

            public void Scale(Transform t, Vector3 value)
            {
                if (t == null) return;
                Vector3 was = t.localScale;
                back.Add(() => t.localScale = was);
                t.localScale = value;
            }

            public void Turn(Transform t, Quaternion value)
            {
                if (t == null) return;
                Quaternion was = t.localRotation;
                back.Add(() => t.localRotation = was);
                t.localRotation = value;
            }

            public void Dispose()
            {
                // Reverse order means a value changed twice ends at its first recorded state.
                for (int i = back.Count - 1; i >= 0; i--) back[i]();
            }
        }
    }

    /// <summary>
    /// Plain container of 2D path points, with width and time values held in separate lists.
    /// </summary>
    internal class CrackPath
    {
        public readonly List<Vector2> pts = new List<Vector2>();
        public readonly List<float> width = new List<float>();
        public readonly List<float> time = new List<float>();
    }
}
