using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ShulkerMod
{
    // Ground attachment = a shulker-owned CheckColliding copied from a
    // stock block (Ice's sensor when available).
    internal static class PlacementRule
    {
        // grid units of the shulker's own 1x1 block
        private const float FootY = -0.55f;
        private const float FootWidth = 0.70f;
        private const float FootHeight = 0.12f;

        /// <summary>
        /// Returns false if no donor sensor exists or the copied sensor lacks a CollisionTag or
        /// Collider2D. The caller then drops the whole block, so a false here means the shulker is
        /// never registered.
        /// </summary>
        public static bool AddFootSensor(GameObject shulker, Placeable p, GameObject[] prefabs)
        {
            // switch off the stock "required" checkers on our own body:
            // the body collider rests on the ground when standing, which
            // would block legal floor placement
            foreach (var stock in shulker.GetComponentsInChildren<CheckColliding>(true)
                .Where(c => c.Required)) stock.Required = false;

            (Placeable owner, CheckColliding template) =
                FindTemplate(prefabs);
            // With no candidates, FindTemplate returns a default tuple, so both owner and template
            // are null here.
            if (template == null)
            {
                Plugin.Log.LogWarning(
                    "No stock 'required' placement sensor found. See probe.txt.");
                return false;
            }

            // Parented to the shulker so the sensor moves, rotates and is cloned along with the
            // block.
            var go = UnityEngine.Object.Instantiate(template.gameObject,
                shulker.transform);
            go.name = "ShulkerFootSensor";
            // move it under our shape
            go.transform.localPosition = new Vector3(0f, -0.75f, 0f);
            go.transform.localRotation = Quaternion.identity;

            var c = go.GetComponent<CheckColliding>();
            // A copy lacking either component cannot detect the ground, so it counts as a failure.
            if (!go.GetComponent<CollisionTag>() ||
                !go.GetComponent<Collider2D>()) return false;
            // Force a plain "must touch" rule, whatever flags the donor's sensor carried.
            c.Required = true;
            c.AntiRequired = false;
            c.ReverseAttach = false;

            // The field is private, so it is reached by reflection. A null list is replaced rather
            // than assumed.
            var f = AccessTools.Field(typeof(Placeable), "PlacementCollidersNew");
            var list = (List<CheckColliding>)f.GetValue(p)
                       ?? new List<CheckColliding>();
            // Contains guards keep a repeat call from registering the same sensor twice.
            if (!list.Contains(c)) list.Add(c);
            f.SetValue(p, list);
            p.AllColliderControls = p.AllColliderControls
                                    ?? new List<ColliderModeControl>();
            if (!p.AllColliderControls.Contains(c)) p.AllColliderControls.Add(c);

            AddArrow(shulker, p, owner, template);
            Plugin.Log.LogInfo(
                $"Foot sensor copied from '{owner.name}/{template.name}' " +
                $"mask={c.checkTagMask}");
            return true;
        }

        // Collect the "required" child checkers of every placeable that is
        // not a launcher; prefer Ice with a guide arrow, then any piece
        // with a guide arrow.
        private static (Placeable, CheckColliding) FindTemplate(
            GameObject[] prefabs)
        {
            var candidates = new List<(Placeable owner, CheckColliding c, bool hasArrow)>();
            foreach (var root in prefabs)
            {
                if (root == null || root.GetComponent<ProjectileLauncher>() != null)
                    continue;
                var owner = root.GetComponent<Placeable>();
                if (owner == null) continue;
                foreach (var c in root.GetComponentsInChildren<CheckColliding>(true))
                {
                    if (!c.Required) continue;
                    // A checker on the root is the donor's own body box, not a ground sensor.
                    if (c.gameObject == root) continue;   // own box checker
                    candidates.Add((owner, c,
                        owner.PlacementGuides != null &&
                        owner.PlacementGuides.Any(g => g != null)));
                }
            }

            // Descending on bools puts true first. Ice with an arrow ranks first, then any piece
            // with an arrow, then the rest in prefab order, because LINQ ordering is stable.
            var pick = candidates
                .OrderByDescending(x => x.owner.Name == "Ice" && x.hasArrow)
                .ThenByDescending(x => x.hasArrow)
                .FirstOrDefault();
            return (pick.owner, pick.c);
        }

        private static void AddArrow(GameObject shulker, Placeable p,
            Placeable srcPlaceable, CheckColliding srcCheck)
        {
            var guides = srcPlaceable.PlacementGuides?.Where(g => g != null).ToList();
            // With no guides the sensor still works, just without an arrow.
            if (guides == null || guides.Count == 0) return;
            Vector3 srcFoot = srcPlaceable.transform.InverseTransformPoint(
                srcCheck.transform.position);
            // Distances are measured in the donor's local space, so the donor's own placement in
            // the world does not matter.
            var best = guides.OrderBy(g =>
                (srcPlaceable.transform.InverseTransformPoint(g.transform.position) - srcFoot).sqrMagnitude).First();

            var go = UnityEngine.Object.Instantiate(best.gameObject, shulker.transform);
            go.name = "ShulkerFootArrow";
            // keep only transforms and sprite renderers of the copied arrow
            foreach (var c in go.GetComponentsInChildren<Component>(true))
                if (c is not Transform && c is not SpriteRenderer)
                    UnityEngine.Object.DestroyImmediate(c);

            // the copied arrow is the guide nearest to the donor's sensor;
            // turn it so it points down toward our foot
            float arrowAngle = Mathf.Atan2(srcFoot.y, srcFoot.x) * Mathf.Rad2Deg;
            // relZ is the guide's turn relative to the donor root. For example, a donor sensor
            // straight below gives arrowAngle -90, adding 0. A sensor to the right gives 0, adding
            // -90.
            float relZ = (Quaternion.Inverse(srcPlaceable.transform.rotation) *
                best.transform.rotation).eulerAngles.z;
            go.transform.localRotation =
                Quaternion.Euler(0f, 0f, relZ + (-90f - arrowAngle));
            // scale decides where the sprite's pivot lands relative to our
            // block, so set position and compensate from the rendered
            // local bounds afterwards
            go.transform.localPosition = new Vector3(0f, -0.5f, 0f);
            var sr = go.GetComponent<SpriteRenderer>();
            // Without a sprite the arrow stays at y -0.5 and is not added to the guides.
            if (!sr || !sr.sprite) return;
            // Sprite centre in local units after scale and rotation. Subtracting it puts the
            // visual centre at y -0.85.
            Vector3 localCenter = Vector3.Scale(sr.sprite.bounds.center,
                go.transform.localScale);
            go.transform.localPosition = new Vector3(0f, -0.5f - 0.35f, 0f)
                 - (go.transform.localRotation * localCenter);

            // Appended, so any existing guides keep their order.
            p.PlacementGuides = (p.PlacementGuides ?? new SpriteRenderer[0])
                .Concat(new[] { sr }).ToArray();
        }
    }
}
