/*
 * Turns a request describing a list of parts into a craft ConfigNode, with parts placed in editor
 * space, attachment links, symmetry, fairing shells and staging. Build walks the 'parts' entries
 * in order, checks each one, and places it by stack or surface attachment. Every copy becomes a
 * Placed that records its position, rotation, parent, children and node links. Parts holds the
 * copies in placement order with the root first, and groups maps each id to its copies. After the
 * last entry, the craft is lifted above the floor and fairing plans are made. Staging is then
 * assigned from fairingPlans and the part tree, and Emit writes PART nodes and calls Shell for the
 * fairing modules. Problems that are not fatal go to Warnings; any ApiException stops the whole
 * build.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AIBridge.Api
{
    /// <summary>
    /// Assembles a craft from a list of named parts, each attached to a part
    /// listed before it, and assigns staging.
    /// </summary>
    public sealed class CraftBuilder
    {
        /// <summary>
        /// Gap in metres kept between a covered outline point and the fairing ring drawn around it.
        /// Fit adds it to each binned radius, and the follow-what-it-covers shell in Shell adds it
        /// when sizing the widest ring near the top.
        /// </summary>
        private const float Clearance = 0.07f;
        /// <summary>
        /// Height bin in metres for outline points in Fit. It also serves as a small margin
        /// elsewhere: the least fairing ring step, the inset from a link target's ends, one
        /// end-face retry offset, and the threshold below which a slanted aim counts as straight
        /// out.
        /// </summary>
        private const float Bin = 0.05f;

        /// <summary>
        /// Case-insensitive side names mapped to editor-space directions, with synonyms sharing a
        /// vector. PlaceRadial uses them for 'side' and for 'orient'. "out" is not a key, because
        /// an orient of "out" is handled before any lookup.
        /// </summary>
        private static readonly Dictionary<string, Vector3> worldSides = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase)
        {
            { "right", Vector3.right },
            { "left", Vector3.left },
            { "top", Vector3.up },
            { "up", Vector3.up },
            { "bottom", Vector3.down },
            { "down", Vector3.down },
            { "front", Vector3.forward },
            { "forward", Vector3.forward },
            { "back", Vector3.back },
            { "aft", Vector3.back },
        };

        /// <summary>
        /// Set from the trimmed 'name' by Build and written as the ship name by Emit.
        /// </summary>
        public string Name;
        public string Description = "";
        public EditorFacility Facility = EditorFacility.VAB;
        /// <summary>
        /// Every placed copy in placement order. Parts[0] is the root, which MirrorCopy and
        /// MirrorScale use as the reference for left and right. The list is empty until the root is
        /// added, so code running before then falls back to other values.
        /// </summary>
        public readonly List<Placed> Parts = new List<Placed>();
        /// <summary>
        /// Non-fatal notes gathered during the build, such as mismatched stack diameters, missing
        /// stages and fairing shells that could not be made.
        /// </summary>
        public readonly List<string> Warnings = new List<string>();
        public readonly List<string> Notes = new List<string>();
        /// <summary>
        /// Stage groups in firing order: Firing[0] fires first. PlanStaging numbers them so that
        /// the last group gets stage 0.
        /// </summary>
        public readonly List<List<Placed>> Firing = new List<List<Placed>>();
        /// <summary>
        /// One summary record per fairing shell that Shell writes during Emit; bases left bare or
        /// skipped add nothing.
        /// </summary>
        public readonly List<object> Fairings = new List<object>();

        /// <summary>
        /// Id to the list of copies one entry produced, from a radial count, a mirror pair, or
        /// copies inherited from a symmetric parent. Each Placed.Group points at the same list
        /// instance, so the list also works as a group key. Ids are compared without case, so "on",
        /// "to" and "stages" lookups ignore case too.
        /// </summary>
        private readonly Dictionary<string, List<Placed>> groups = new Dictionary<string, List<Placed>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the fairing base copy. PlanFairings fills it, AutoStage reads the closing parts
        /// and separators from it, and Shell reads it while emitting.
        /// </summary>
        private readonly Dictionary<Placed, FairingPlan> fairingPlans = new Dictionary<Placed, FairingPlan>();
        /// <summary>
        /// Unseeded, so craft ids and persistent ids differ from one build to the next.
        /// </summary>
        private readonly System.Random rng = new System.Random();
        /// <summary>
        /// Running craft id, lowered by NewPlaced before each new part takes it, so later parts get
        /// smaller ids.
        /// </summary>
        private uint nextCraftId = 4290000000u;

        /// <summary>Attachment groups by id, for the preview.</summary>
        public IEnumerable<KeyValuePair<string, List<Placed>>> Groups { get { return groups; } }

        // ---- build ----

        public ConfigNode Build(Args spec)
        {
            // The name is trimmed, and a null description becomes empty so that Emit can call
            // Replace on it.
            Name = spec.Require("name").Trim();
            Description = spec.Str("description", "") ?? "";
            // Upper-cased, so "sph" or "vab" are accepted; any other value is rejected below.
            var facility = (spec.Str("facility", "VAB") ?? "VAB").ToUpperInvariant();
            if (facility != "VAB" && facility != "SPH")
            {
                throw new ApiException("facility must be VAB or SPH");
            }
            Facility = facility == "SPH" ? EditorFacility.SPH : EditorFacility.VAB;

            // The first entry becomes the root. Every later entry must name, in 'on', an id listed
            // before it.
            var list = spec.List("parts");
            if (list == null || list.Count == 0)
            {
                throw new ApiException("'parts' must be a non-empty list; the first entry is the root part.");
            }
            // The cap applies to entries, not copies: one entry can still yield up to 16 radial
            // copies, or more through inherited symmetry.
            if (list.Count > 400)
            {
                throw new ApiException("Too many part entries (limit 400).");
            }

            // Each entry is validated, placed, registered in groups and Parts, and then, for a
            // compound part, linked. The next entry can then refer to it by id.
            for (var i = 0; i < list.Count; i++)
            {
                var e = new Args(list[i]);
                var where = "parts[" + i + "]";
                var partName = e.Str("part", null);
                if (string.IsNullOrEmpty(partName))
                {
                    throw new ApiException(where + " needs a 'part' name.");
                }
                // The research check runs before any placement, so a locked part fails the build
                // at its own entry with its tech name in the message.
                var info = PartCatalog.Find(partName);
                if (!PartCatalog.IsUnlocked(info))
                {
                    throw new ApiException(where + ": '" + info.title + "' is not researched in this save (needs " + info.TechRequired + ").");
                }

                // A compound part needs both ends. 'to' is resolved here, before this entry's id
                // is registered, so it can only name an earlier entry. A compound part is also
                // forced onto the radial path below.
                var compound = info.partPrefab is CompoundPart;
                List<Placed> linkTargets = null;
                if (compound)
                {
                    var to = e.Str("to", null);
                    if (i == 0 || string.IsNullOrEmpty(to))
                    {
                        throw new ApiException(where + ": a " + info.title + " needs \"on\" (the part it is mounted on) and \"to\" (the part it connects to).");
                    }
                    if (!groups.TryGetValue(to, out linkTargets))
                    {
                        throw new ApiException(where + ": 'to' refers to unknown id '" + to + "'.");
                    }
                }

                // Without an explicit id, the entry index is used: the fourth entry becomes "p3".
                // An explicit id of the same form can still collide, which the duplicate check
                // below catches.
                var id = e.Str("id", null) ?? ("p" + i);
                if (groups.ContainsKey(id))
                {
                    throw new ApiException(where + ": duplicate id '" + id + "'.");
                }

                var members = new List<Placed>();
                // The root has no parent and sits at the origin. In the SPH it is turned 90° about
                // x, so its local up points along world forward.
                if (i == 0)
                {
                    if (e.Has("on"))
                    {
                        throw new ApiException("The first part is the root and cannot have 'on'.");
                    }
                    var root = NewPlaced(id, i, info, e);
                    root.Rot = Facility == EditorFacility.SPH ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity;
                    members.Add(root);
                }
                else
                {
                    var on = e.Str("on", null);
                    if (string.IsNullOrEmpty(on))
                    {
                        throw new ApiException(where + " ('" + id + "') needs 'on': the id of the part it attaches to.");
                    }
                    List<Placed> parents;
                    if (!groups.TryGetValue(on, out parents))
                    {
                        throw new ApiException(where + ": 'on' refers to unknown id '" + on + "'. Parts must be listed after the part they attach to. Known ids: " + string.Join(", ", new List<string>(groups.Keys).ToArray()));
                    }

                    // Radial placement is chosen by a 'radial' object, by "radial": true, or
                    // implicitly for compound parts. The last two get an empty Args, so every
                    // radial setting takes its default.
                    var radial = e.Obj("radial");
                    if (radial == null && (e.Bool("radial", false) || compound))
                    {
                        radial = new Args(null);
                    }

                    // A parent that is a mirror copy gets mirror copies of
                    // what was placed on its original.
                    var mirrored = new Dictionary<Placed, List<Placed>>();
                    foreach (var parent in parents)
                    {
                        List<Placed> same;
                        if (parent.MirrorOf != null && mirrored.TryGetValue(parent.MirrorOf, out same))
                        {
                            foreach (var copied in same)
                            {
                                members.Add(MirrorCopy(copied, parent, id, i, e));
                            }
                            continue;
                        }

                        // Members added for this parent are the range from 'before' to the end.
                        // They are remembered so a later mirror-copy parent can reflect exactly
                        // this set.
                        var before = members.Count;
                        if (radial != null)
                        {
                            PlaceRadial(parent, id, i, info, e, radial, members, where, compound ? linkTargets : null);
                        }
                        else
                        {
                            members.Add(PlaceStack(parent, id, i, info, e, where));
                        }
                        mirrored[parent] = members.GetRange(before, members.Count - before);
                    }
                }

                // The entry's own autostrut overrides the spec-wide one, and "off" is the default.
                // The switch throws on any other word. Since every entry yields at least one
                // member, a bad value is always reported.
                var autoStrut = (e.Str("autostrut", null) ?? spec.Str("autostrut", null) ?? "off").ToLowerInvariant();
                foreach (var p in members)
                {
                    // Every copy of the entry shares the one members list. Emit writes 'sym' lines
                    // from it, and AutoStage dedupes decoupler groups by it.
                    p.Group = members;
                    p.Rigid = e.Bool("rigid", false);
                    switch (autoStrut)
                    {
                        case "off": case "none": case "false": break;
                        case "root": p.AutoStrut = "Root"; break;
                        case "true": case "heaviest": p.AutoStrut = "Heaviest"; break;
                        case "grandparent": p.AutoStrut = "Grandparent"; break;
                        default:
                            throw new ApiException(where + ": autostrut must be off, root, heaviest or grandparent.");
                    }
                    // The root is written with autostrut "Off" whatever was asked.
                    if (i == 0)
                    {
                        p.AutoStrut = "Off";
                    }
                    Parts.Add(p);
                }
                // The id is registered only after placement, so an entry can never attach to
                // itself, and later entries see all its copies.
                groups[id] = members;

                if (compound)
                {
                    // The far end of a linked part is stored in the part's
                    // own frame.
                    foreach (var copy in members)
                    {
                        // Runs per copy, after all copies are in Parts and registered. Each copy
                        // picks the target copy nearest to itself.
                        LinkCompound(copy, linkTargets, e, where);
                    }
                }
            }

            // Lifting shifts every part by the same vector, so relative frames, attPos0 and
            // fairing outlines are unchanged. PlanFairings must run before PlanStaging, because
            // AutoStage reads fairingPlans. Emit then writes the fairing shells through Shell.
            LiftOffFloor();
            PlanFairings();
            PlanStaging(spec);
            return Emit();
        }

        private Placed NewPlaced(string id, int order, AvailablePart info, Args spec)
        {
            // The id drops by 1000 to 8999 each time, so ids in one build are distinct and
            // decrease in placement order. For example, a draw of 500 takes 4290000000 to
            // 4289998500.
            nextCraftId -= (uint)(1000 + rng.Next(0, 8000));
            return new Placed
            {
                Id = id,
                Order = order,
                Info = info,
                Spec = spec,
                CraftId = nextCraftId,
                PersistentId = (uint)rng.Next(1000000, int.MaxValue),
            };
        }

        // ---- geometry ----

        private static AttachNode FindNode(Part prefab, string id)
        {
            // Matches node ids without case and returns the first match in the prefab's node
            // order, or null when none matches.
            foreach (var n in prefab.attachNodes)
            {
                if (string.Equals(n.id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return n;
                }
            }
            return null;
        }

        /// <summary>
        /// Inner stack nodes (interstageNode*): fitted inside the fairing,
        /// meant for interstage elements, not payloads.
        /// </summary>
        private static bool Inner(AttachNode n)
        {
            // Matches node ids such as "interstage01" by prefix. Stack placement skips these nodes
            // when choosing a node automatically, and the size warning ignores them.
            return n.id != null && n.id.StartsWith("interstage", StringComparison.OrdinalIgnoreCase);
        }

        private static string NodeList(Placed p)
        {
            // Lists every node of the prefab for error messages, marking those already taken in
            // p.Nodes. It returns "none" for a prefab with no nodes.
            var names = new List<string>();
            foreach (var n in p.Prefab.attachNodes)
            {
                names.Add(n.id + (p.Nodes.ContainsKey(n.id) ? " (in use)" : ""));
            }
            return names.Count == 0 ? "none" : string.Join(", ", names.ToArray());
        }

        private Placed PlaceStack(Placed parent, string id, int order, AvailablePart info, Args spec, string where)
        {
            // Both parts must agree: the child must allow stack attachment and the parent must
            // accept stacked parts. Either failure throws before any node is chosen.
            var pp = parent.Prefab;
            var cp = info.partPrefab;
            if (!cp.attachRules.stack)
            {
                throw new ApiException(where + ": '" + info.title + "' cannot be stack-attached; attach it to the side with \"radial\": {}.");
            }
            if (!pp.attachRules.allowStack)
            {
                throw new ApiException(where + ": '" + parent.Info.title + "' does not accept stacked parts.");
            }

            AttachNode node;
            var wanted = spec.Str("node", null);
            // A named parent node must exist and be free. An occupied node is reported with the
            // part already on it.
            if (!string.IsNullOrEmpty(wanted))
            {
                node = FindNode(pp, wanted);
                if (node == null)
                {
                    throw new ApiException(where + ": '" + parent.Info.title + "' has no node '" + wanted + "'. Its stack nodes: " + NodeList(parent));
                }
                if (parent.Nodes.ContainsKey(node.id))
                {
                    throw new ApiException(where + ": node '" + node.id + "' of '" + parent.Id + "' is already used by '" + parent.Nodes[node.id].Id + "'. Its stack nodes: " + NodeList(parent));
                }
            }
            else
            {
                // Prefer the 'bottom' node when free; otherwise the free
                // non-interstage node with the most downward orientation.
                node = null;
                // Among the free non-interstage nodes, the one with the lowest orientation.y in
                // the prefab's own frame wins. The parent's rotation is not applied, so "downward"
                // is judged in the part's model frame.
                var bottom = FindNode(pp, "bottom");
                if (bottom != null && !parent.Nodes.ContainsKey(bottom.id))
                {
                    node = bottom;
                }
                if (node == null)
                {
                    foreach (var n in pp.attachNodes)
                    {
                        if (!parent.Nodes.ContainsKey(n.id) && !Inner(n))
                        {
                            if (node == null || n.orientation.y < node.orientation.y)
                            {
                                node = n;
                            }
                        }
                    }
                }
                if (node == null)
                {
                    throw new ApiException(where + ": '" + parent.Id + "' (" + parent.Info.title + ") has no free stack node. Its stack nodes: " + NodeList(parent) + ". Attach to the side with \"radial\": {} instead?");
                }
            }

            // Node position plus offset in the parent's local frame, scaled by the parent's Mir,
            // so a mirrored parent offers reflected node positions.
            var attachPoint = Vector3.Scale(node.position + node.offset, parent.Mir);
            // World direction in which the chosen node points away from the parent, which is also
            // the direction the child will extend.
            var outward = (parent.Rot * Vector3.Scale(node.orientation, parent.Mir)).normalized;

            // The node this part uses on itself: named explicitly, else the
            // one pointing most directly back at the parent.
            var childNodeId = spec.Str("my_node", null);
            AttachNode childNode;
            if (!string.IsNullOrEmpty(childNodeId))
            {
                childNode = FindNode(cp, childNodeId);
                if (childNode == null)
                {
                    throw new ApiException(where + ": '" + info.title + "' has no node '" + childNodeId + "'.");
                }
            }
            else
            {
                childNode = null;
                var best = float.MaxValue;
                // Picks the child node whose direction, after the parent's rotation, has the most
                // negative dot with outward, so it faces back at the parent. Example: the parent's
                // bottom node points down. A child's top node (0,1,0) scores −1 and its bottom
                // node scores +1, so the top node is chosen.
                foreach (var n in cp.attachNodes)
                {
                    if (Inner(n))
                    {
                        continue;
                    }
                    var dot = Vector3.Dot((parent.Rot * n.orientation).normalized, outward);
                    if (dot < best)
                    {
                        best = dot;
                        childNode = n;
                    }
                }
                if (childNode == null)
                {
                    throw new ApiException(where + ": '" + info.title + "' has no stack nodes; attach it to the side with \"radial\": {}.");
                }
            }

            var placed = NewPlaced(id, order, info, spec);
            var parentRot = parent.Rot;
            // The child starts at the parent's orientation and is then turned so that its node
            // points against outward.
            var childNodeWorld = (parentRot * childNode.orientation).normalized;
            Quaternion childRot;
            // When the node already points along outward, the needed turn is 180°, and
            // FromToRotation has no unique axis for that. A fixed axis is used instead: the
            // parent's right, or its forward when right lies almost along the node.
            if (Vector3.Dot(childNodeWorld, -outward) < -0.999f)
            {
                var axis = parentRot * Vector3.right;
                if (Mathf.Abs(Vector3.Dot(axis, childNodeWorld)) > 0.9f)
                {
                    axis = parentRot * Vector3.forward;
                }
                childRot = Quaternion.AngleAxis(180f, axis);
            }
            else
            {
                childRot = Quaternion.FromToRotation(childNodeWorld, -outward);
            }
            // childRot is applied on top of the parent's rotation, in world space.
            placed.Rot = childRot * parentRot;
            var rotate = (float)spec.Num("rotate", 0);
            // 'rotate' is in degrees, about the stack axis through the part's origin, and is
            // applied before the position is solved.
            if (rotate != 0) // roll the part about the stack axis
            {
                placed.Rot = Quaternion.AngleAxis(rotate, outward) * placed.Rot;
            }
            // Solves the position so that the child's node lands on the parent's attach point: Pos
            // + Rot × childNode.position equals the world attach point.
            placed.Pos = parent.Pos + parent.Rot * attachPoint - placed.Rot * childNode.position;
            placed.UsedNode = childNode;
            placed.ParentNodeId = node.id;
            // Computed after Rot is final, because MirrorScale compares the rotated mirror axis
            // with the root's.
            placed.Mir = MirrorScale(placed);

            // Stacking two parts whose nodes are different sizes is legal in
            // the .craft, so it is allowed, with a warning.
            var fairingNode = (PartCatalog.IsFairing(cp) && (childNode.id == "top" || Inner(childNode)))
                || (PartCatalog.IsFairing(pp) && (node.id == "top" || Inner(node)));
            if (node.size != childNode.size && !fairingNode)
            {
                Warnings.Add("'" + id + "' (" + info.title + ", node size " + childNode.size + ") is stacked on '" + parent.Id + "' node '" + node.id + "' (size " + node.size + "): diameters differ.");
            }

            // The joint is recorded on both sides, each keyed by its own node id. Emit writes attN
            // from these entries, and later node searches treat them as taken.
            Link(parent, placed);
            parent.Nodes[node.id] = placed;
            placed.Nodes[childNode.id] = parent;
            return placed;
        }

        private static void Link(Placed parent, Placed child)
        {
            // Children keep insertion order, which decides the order of 'link' lines and of tree
            // walks.
            child.Parent = parent;
            parent.Children.Add(child);
        }

        /// <summary>
        /// Places `radial.count` copies around an existing part, on surface
        /// attachments only. This is how decouplers, tanks, engines, wings
        /// and parachutes are normally arranged, and how symmetric boosters
        /// are built.
        /// </summary>
        private void PlaceRadial(Placed parent, string id, int order, AvailablePart info, Args spec, Args radial, List<Placed> group, string where, List<Placed> linkTargets = null)
        {
            var pp = parent.Prefab;
            var cp = info.partPrefab;
            // The child needs a surface node and must allow surface attachment, and the parent
            // must accept surface parts. These checks come before any geometry work.
            if (!cp.attachRules.srfAttach || cp.srfAttachNode == null)
            {
                throw new ApiException(where + ": '" + info.title + "' cannot be attached to the side of another part. Mount it on a radial decoupler or radial attachment point, or stack it.");
            }
            if (!pp.attachRules.allowSrfAttach)
            {
                throw new ApiException(where + ": '" + parent.Info.title + "' does not accept parts on its surface.");
            }

            // Values below 1 become 1. Above 16 is an error.
            var count = Math.Max(1, radial.Int("count", 1));
            if (count > 16)
            {
                throw new ApiException(where + ": radial count is limited to 16.");
            }
            // A mirror pair and a ring of copies exclude each other. So does a mirror request on a
            // parent that already has several copies, since Build copies onto those on its own.
            var mirror = radial.Bool("mirror", false) || spec.Bool("mirror", false);
            if (mirror && count > 1)
            {
                throw new ApiException(where + ": use either \"mirror\": true (a left/right pair) or \"count\" (copies around the parent), not both.");
            }
            if (mirror && parent.Group != null && parent.Group.Count > 1)
            {
                throw new ApiException(where + ": '" + parent.Id + "' already exists as symmetric copies, so whatever is attached to it is copied automatically; remove \"mirror\".");
            }

            var height = (float)radial.Num("height", 0);

            Vector3 outdir;  // local, where the part sticks out from
            bool edge = false;

            // The outward direction in the parent's frame is chosen in this order: an explicit
            // angle, a named side, the direction toward the nearest link target, the direction the
            // parent itself sticks out (for a surface-mounted parent), and finally local +x.
            var hasAngle = radial.Has("angle");
            var sideName = radial.Str("side", null);
            if (hasAngle)
            {
                // Explicit angle around the parent's axis, from its front.
                var a = (float)radial.Num("angle", 0) * Mathf.Deg2Rad;
                // Angle 0° gives local +x, and 90° gives local +z. The value lies in the plane
                // normal to the parent's axis.
                outdir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            }
            else if (!string.IsNullOrEmpty(sideName))
            {
                Vector3 world;
                if (!worldSides.TryGetValue(sideName, out world))
                {
                    throw new ApiException(where + ": side must be right, left, top, bottom, front or back.");
                }
                // The world side is brought into the parent's frame. Mostly along the parent's
                // axis (|y| > 0.75) means an end face, snapped to ±y. Otherwise the axial part is
                // dropped. Example: under the SPH root rotation of 90° about x, world "front"
                // becomes local +y, which is the part's top end face.
                outdir = Quaternion.Inverse(parent.Rot) * world;
                if (Mathf.Abs(outdir.y) > 0.75f)
                {
                    // Top and bottom mean the end face of a part.
                    edge = true;
                    outdir = new Vector3(0f, Mathf.Sign(outdir.y), 0f);
                }
                else
                {
                    outdir.y = 0f;
                    outdir.Normalize();
                }
            }
            else if (linkTargets != null && linkTargets.Count > 0)
            {
                // A linked part faces the part its line runs to.
                var target = Nearest(linkTargets, parent.Pos);
                // Flattened to the parent's cross-section plane. When the target lies almost
                // straight along the axis, the flattened vector is too short and +x is used
                // instead.
                outdir = Quaternion.Inverse(parent.Rot) * (target.Pos - parent.Pos);
                outdir.y = 0f;
                outdir = outdir.sqrMagnitude > 1e-4f ? outdir.normalized : Vector3.right;
            }
            else if (parent.Surface)
            {
                // Continue away from whatever the parent sits on.
                outdir = Quaternion.Inverse(parent.Rot) * parent.Outward;
                // Keeps a part mounted on a side-mounted part growing in the same direction,
                // flattened to this parent's cross-section.
                outdir.y = 0f;
                outdir = outdir.sqrMagnitude > 1e-4f ? outdir.normalized : Vector3.right;
            }
            else
            {
                outdir = Vector3.right;
            }

            // Bounds are in the parent's own frame. They are used for the slender test and for the
            // error message when the ray misses.
            var parentGeo = PartGeometry.For(parent.Info);
            var pb = parentGeo.Bounds;

            // The point where the part is wanted on the face: right/up/
            // forward across it, plus height along the parent's own length,
            // moved onto the plane through the parent's origin.
            var request = Quaternion.Inverse(parent.Rot) * new Vector3(
                (float)radial.Num("right", 0),
                (float)radial.Num("up", 0),
                (float)radial.Num("forward", 0));
            request.y += height;
            request -= outdir * Vector3.Dot(request, outdir);

            // Slender parents: an end-mounted part is centred across the
            // thin axis.
            bool slender = pb.size.x < 0.4f && pb.size.x < pb.size.z;
            bool slenderZ = pb.size.z < 0.4f && pb.size.z <= pb.size.x;
            var acrossSrf = slender ? Vector3.right : Vector3.forward;
            if (edge)
            {
                if (slender)
                {
                    request.x = pb.center.x;
                }
                if (slenderZ)
                {
                    request.z = pb.center.z;
                }
            }

            // Cast from outside the shape toward it; end faces try a few
            // offsets across the face before giving up.
            var anchor = Vector3.zero;
            var normalLocal = Vector3.zero;
            var found = false;
            // Each ray starts 60 m out along outdir and points back at the part. A side face gets
            // a single try. An end face retries at 0, ±0.02 and ±0.05 m across the face, stopping
            // at the first hit.
            foreach (var step in new[] { 0f, 0.02f, -0.02f, Bin, -0.05f })
            {
                var from = request + (edge ? acrossSrf * step : Vector3.zero) + outdir * 60f;
                if (parentGeo.Raycast(from, -outdir, out anchor, out normalLocal))
                {
                    found = true;
                    break;
                }
                if (!edge)
                {
                    break;
                }
            }
            if (!found)
            {
                // The bounds in the message are rotated into editor axes, so right, up and forward
                // read as the user's directions. Height is given along the part's own axis.
                var mn = parent.Rot * pb.min;
                var mx = parent.Rot * pb.max;
                throw new ApiException(where + ": that spot misses the " + (string.IsNullOrEmpty(sideName) ? "side" : sideName + " side") + " of '" + parent.Id + "' (" + parent.Info.title + "). Measured from its origin the part spans right " + Math.Round(Mathf.Min(mn.x, mx.x), 2) + " to " + Math.Round(Mathf.Max(mn.x, mx.x), 2) + " m, up " + Math.Round(Mathf.Min(mn.y, mx.y), 2) + " to " + Math.Round(Mathf.Max(mn.y, mx.y), 2) + " m, forward " + Math.Round(Mathf.Min(mn.z, mx.z), 2) + " to " + Math.Round(Mathf.Max(mn.z, mx.z), 2) + " m; along its own length (height) " + Math.Round(pb.min.y, 2) + " to " + Math.Round(pb.max.y, 2) + " m.");
            }

            // Hit point in world space. normal is the chosen outward direction, not the surface
            // normal at the hit.
            var attachPoint = parent.Pos + parent.Rot * anchor;
            var normal = (parent.Rot * outdir).normalized;      // out of the parent
            // Where the part points: the surface normal at the hit, tilted
            // only along the parent's axis; end faces use the face direction.
            var parentUp = (parent.Rot * Vector3.up).normalized;
            var axis = edge ? (parent.Rot * acrossSrf).normalized : parentUp;
            var aim = (parent.Rot * normalLocal).normalized;
            if (edge)
            {
                aim = normal;
            }
            else
            {
                // Keeps the hit normal's component along the parent's axis (upDot), and replaces
                // its sideways part with the outward direction scaled to fill the rest. A cone
                // wall tilts the part along the axis but never sideways. Example: upDot 0.6 gives
                // slanted 0.8 and aim = 0.8·normal + 0.6·up. A straight wall gives upDot 0 and aim
                // = normal.
                var upDot = Vector3.Dot(aim, parentUp);
                var slanted = Mathf.Sqrt(Mathf.Max(0f, 1f - upDot * upDot));
                aim = (normal * slanted + parentUp * upDot).normalized;
                if (slanted < Bin)
                {
                    aim = normal;
                }
            }

            // Landing legs are wheel modules too, but they are excluded here and take the general
            // orientation.
            var isWheel = IsWheel(cp);
            var orient = radial.Str("orient", null);
            // True only when an orient other than "out" is given. A named direction then turns the
            // part after the natural orientation is built.
            var wantsOut = !string.IsNullOrEmpty(orient) && !orient.Equals("out", StringComparison.OrdinalIgnoreCase);
            Quaternion baseRot;
            if (isWheel && !wantsOut)
            {
                // Wheels keep their model orientation, turned half around
                // when that puts the surface node closer to facing the parent.
                var up = cp.srfAttachNode.orientation.normalized;
                var hub = Quaternion.identity;
                var flip = Quaternion.AngleAxis(180f, Vector3.up);
                baseRot = Vector3.Dot(flip * up, -aim) > Vector3.Dot(hub * up, -aim) + 1e-3f ? flip : hub;
            }
            else if (edge && cp.FindModuleImplementing<ModuleControlSurface>() != null)
            {
                // Control surfaces on an end face: forward across the face,
                // up back into the parent.
                baseRot = Quaternion.LookRotation(axis, -aim);
            }
            else
            {
                // For a surface node whose orientation is local forward, the second factor is
                // identity: the part's +z points along aim, and its +y leans toward the parent's
                // axis.
                baseRot = Quaternion.LookRotation(aim, axis) * Quaternion.LookRotation(cp.srfAttachNode.orientation, Vector3.up);
            }

            // Wheels roll about their own local up; other parts turn about aim, the direction they
            // stick out.
            var twist = (float)spec.Num("rotate", 0);
            if (twist != 0)
            {
                baseRot = Quaternion.AngleAxis(twist, isWheel && !wantsOut ? Vector3.up : aim) * baseRot;
            }

            // Places the part so that its surface node sits on the hit point.
            var basePos = attachPoint - baseRot * cp.srfAttachNode.position;

            // Named direction for the outward face: "out" keeps the natural
            // direction, any other side turns the part toward it about the
            // attachment point.
            if (wantsOut)
            {
                Vector3 towards;
                if (!worldSides.TryGetValue(orient, out towards))
                {
                    throw new ApiException(where + ": orient must be out, down, up, left, right, front or back.");
                }
                // Turns aim onto the named world direction about the attachment point, so the
                // surface node stays where it touches the parent.
                var turn = Quaternion.FromToRotation(aim, towards);
                baseRot = turn * baseRot;
                basePos = attachPoint + turn * (basePos - attachPoint);
            }

            // Incidence turns the part about its outward direction, dihedral
            // about the parent's axis (degrees), both about the attachment
            // point.
            var incidence = (float)radial.Num("incidence", 0);
            var dihedral = (float)radial.Num("dihedral", 0);
            if ((incidence != 0 || dihedral != 0) && !isWheel && !edge)
            {
                var tilt = Quaternion.identity;
                if (incidence != 0)
                {
                    tilt = Quaternion.AngleAxis(incidence * (Vector3.Dot(Vector3.Cross(aim, parentUp), Vector3.up) >= 0f ? 1f : -1f), aim);
                }
                if (dihedral != 0)
                {
                    tilt = Quaternion.AngleAxis(dihedral * (Vector3.Dot(Vector3.Cross(parentUp, aim), Vector3.up) >= 0f ? 1f : -1f), parentUp) * tilt;
                }
                baseRot = tilt * baseRot;
                basePos = attachPoint + tilt * (basePos - attachPoint);
            }

            // Along the parent's axis, then out away from its wall.
            var slide = parentUp * (float)radial.Num("shift", 0) + normal * (float)radial.Num("outset", 0);
            basePos += slide;
            attachPoint += slide;

            // Copy n is turned n × 360 / count degrees about the parent's axis through its origin:
            // count 3 gives 0°, 120° and 240°. Each copy is linked to the same parent. With
            // mirror, its reflected twin follows it in the group, which the mirror bookkeeping in
            // Build relies on.
            for (var n = 0; n < count; n++)
            {
                var roll = Quaternion.AngleAxis(n * 360f / count, parentUp);
                var placed = NewPlaced(id, order, info, spec);
                placed.Surface = true;
                placed.Rot = roll * baseRot;
                placed.Pos = parent.Pos + roll * (basePos - parent.Pos);
                placed.Outward = roll * normal;
                placed.AttachPoint = parent.Pos + roll * (attachPoint - parent.Pos);
                placed.UsedNode = cp.srfAttachNode;
                placed.Mir = MirrorScale(placed);
                Link(parent, placed);
                group.Add(placed);

                if (mirror)
                {
                    group.Add(MirrorCopy(placed, parent, id, order, spec));
                }
            }
        }

        private static bool IsWheel(Part prefab)
        {
            // A wheel module of leg type counts as not a wheel.
            var m = prefab.FindModuleImplementing<ModuleWheelBase>();
            return m != null && m.wheelType != WheelType.LEG;
        }

        /// <summary>The candidate closest to a point.</summary>
        private static Placed Nearest(List<Placed> candidates, Vector3 point)
        {
            // The list must not be empty. On ties the earlier candidate wins, since only strictly
            // closer ones replace it.
            var best = candidates[0];
            foreach (var c in candidates)
            {
                if ((c.Pos - point).sqrMagnitude < (best.Pos - point).sqrMagnitude)
                {
                    best = c;
                }
            }
            return best;
        }

        /// <summary>
        /// A copy of a placed part reflected across the craft's midplane
        /// (the plane normal to the root's right axis).
        /// </summary>
        private Placed MirrorCopy(Placed original, Placed newParent, string id, int order, Args spec)
        {
            // Before the root is in Parts, the original stands in as the reference.
            var root = Parts.Count > 0 ? Parts[0] : original;

            // The part the reflection is taken about: up from the new parent
            // past any part that exists as several symmetric copies.
            var parent = newParent;
            // Reflecting a part placed on a multi-copy group about its own copy would mirror it
            // onto that copy. Walking up to the first single part keeps the pair symmetric about
            // the part the group hangs on.
            while (parent.Parent != null && parent.Group != null && parent.Group.Count > 1)
            {
                parent = parent.Parent;
            }

            var right = (root.Rot * Vector3.right).normalized;
            // Removes twice the component along the root's right axis. With right (1,0,0), the
            // point (2,1,3) becomes (−2,1,3).
            Vector3 Reflect(Vector3 v) { return v - 2f * Vector3.Dot(v, right) * right; }

            var copy = NewPlaced(id, order, original.Info, spec);
            copy.Pos = parent.Pos + Reflect(original.Pos - parent.Pos);

            // Reflecting forward and up, then rebuilding with LookRotation, gives a proper
            // rotation. It is the mirror image of the frame with its right axis flipped back.
            var up = Reflect(original.Rot * Vector3.up);
            var rot = Quaternion.LookRotation(Reflect(original.Rot * Vector3.forward), up);

            var node = original.UsedNode;
            var skipApplyingOffXFlip = false;

            var mirrorPlacement = original.Prefab.FindModuleImplementing<ModuleMirrorPlacement>();
            if (mirrorPlacement != null)
            {
                // The module's fixed rotations are used when it asks to ignore surface x offsets,
                // or when the part has no node, is stacked, or its node has no x component. In
                // that case the half turn below is skipped.
                if (mirrorPlacement.ignoreMirrorIfSurfaceXOffset || node == null || !original.Surface || node.orientation.x == 0f)
                {
                    if (mirrorPlacement.applyMirrorRotationXAxis)
                    {
                        rot *= Quaternion.AngleAxis(mirrorPlacement.mirrorRotationXAxis, Vector3.right);
                    }
                    if (mirrorPlacement.applyMirrorRotationYAxis)
                    {
                        rot *= Quaternion.AngleAxis(mirrorPlacement.mirrorRotationYAxis, Vector3.up);
                    }
                    if (mirrorPlacement.applyMirrorRotationZAxis)
                    {
                        rot *= Quaternion.AngleAxis(mirrorPlacement.mirrorRotationZAxis, Vector3.forward);
                    }

                    // ModuleMirrorPlacement's rotation replaces the half turn below.
                    skipApplyingOffXFlip = true;
                }
            }

            // A node with an x component gets a half turn about the mirrored
            // up direction.
            if (node != null && !skipApplyingOffXFlip && node.orientation.x != 0f)
            {
                rot = Quaternion.AngleAxis(180f, up) * rot;
            }

            copy.Rot = rot;
            copy.Surface = original.Surface;
            copy.Outward = Reflect(original.Outward);
            copy.AttachPoint = parent.Pos + Reflect(original.AttachPoint - parent.Pos);
            copy.UsedNode = original.UsedNode;
            copy.ParentNodeId = original.ParentNodeId;
            copy.MirrorOf = original;
            // Both sides become mirror symmetric, which Emit writes as symMethod Mirror.
            copy.MirrorSym = original.MirrorSym = true;
            copy.Mir = MirrorScale(copy);
            Link(newParent, copy);

            // A stacked mirror copy takes the same node slot on its new parent that the original
            // held on its own. Both directions are recorded so that attN lines appear.
            if (!original.Surface && original.UsedNode != null && original.ParentNodeId != null)
            {
                newParent.Nodes[original.ParentNodeId] = copy;
                copy.Nodes[original.UsedNode.id] = newParent;
            }
            return copy;
        }

        /// <summary>
        /// The mir scale: -1 on the axes of the part's mirror reference axis
        /// when that axis points against the root's, otherwise 1.
        /// </summary>
        private Vector3 MirrorScale(Placed p)
        {
            // A part without a mirror axis, or placed before the root exists, keeps (1,1,1).
            var axis = p.Prefab.mirrorRefAxis;
            if (axis == Vector3.zero || Parts.Count == 0)
            {
                return Vector3.one;
            }
            // Example: mirror axis (1,0,0), with the part turned so that its rotated axis points
            // against the root's. The result is (−1,1,1).
            var lateral = Parts[0].Rot * axis;
            return Vector3.Dot(p.Rot * axis, lateral) < 0f
                ? new Vector3(axis.x != 0 ? -1f : 1f, axis.y != 0 ? -1f : 1f, axis.z != 0 ? -1f : 1f)
                : Vector3.one;
        }

        /// <summary>
        /// Aims a linked part's local ray from its first end at the second:
        /// a point on the target part's axis, in the linked part's own frame.
        /// </summary>
        private void LinkCompound(Placed c, List<Placed> targets, Args e, string where)
        {
            // Each copy links to the target copy nearest itself. A target that is this copy's own
            // parent is refused.
            var target = Nearest(targets, c.Pos);
            if (target == c.Parent)
            {
                throw new ApiException(where + ": a " + c.Info.title + " cannot connect '" + c.Parent.Id + "' to itself; 'on' and 'to' must be different parts.");
            }

            var start = c.Pos;
            var up = (target.Rot * Vector3.up).normalized;

            // 'to_height' places the end point on the target's own axis
            // (metres); without it the point level with the first end is used.
            var targetGeo = PartGeometry.For(target.Info);
            var targetBounds = targetGeo.Bounds;
            // The far end lies on the target's axis. It is given by 'to_height', or taken level
            // with this copy's position along that axis, and is clamped 0.05 m inside the target's
            // height. Example: bounds −1 to 1 m and a wanted 1.5 m give 0.95 m.
            var wanted = e.Has("to_height") ? (float)e.Num("to_height", 0) : Vector3.Dot(c.Pos - target.Pos, up);
            var along = Mathf.Clamp(wanted, targetBounds.min.y + Bin, targetBounds.max.y - Bin);
            var end = target.Pos + up * along;
            var dir = end - start;
            if (dir.sqrMagnitude < 1e-4f)
            {
                throw new ApiException(where + ": the two ends of the " + c.Info.title + " coincide.");
            }
            dir.Normalize();

            // The ray is followed to the target's surface, and the normal at
            // that point is kept.
            var inv = Quaternion.Inverse(target.Rot);
            var anchor = end;
            var stopNormal = -dir;
            Vector3 hitPoint;
            Vector3 normal;
            // The ray is cast in the target's frame from this copy's position. Without a hit, the
            // axis point itself is the anchor, and the stop normal faces back along the ray.
            if (targetGeo.Raycast(inv * (c.Pos - target.Pos), inv * dir, out hitPoint, out normal))
            {
                anchor = target.Pos + target.Rot * hitPoint;
                stopNormal = (target.Rot * normal).normalized;
            }

            var length = (anchor - c.Pos).magnitude;
            var cp = c.Prefab as CompoundPart;
            // The length is checked against the part's own limit, with 10 m when the prefab is not
            // a CompoundPart.
            var max = cp != null ? cp.maxLength : 10f;
            if (length > max)
            {
                throw new ApiException(where + ": '" + c.Parent.Id + "' and '" + target.Id + "' are " + Math.Round(length, 1) + " m apart where this " + c.Info.title + " would run; the limit is " + max + " m. Choose a closer pair or a different height.");
            }

            // The far end, its direction and its stop orientation are stored in this copy's frame.
            // LinkRot turns local +x onto the surface normal at the far end.
            var inv2 = Quaternion.Inverse(c.Rot);
            c.LinkTarget = target;
            c.LinkPos = inv2 * (anchor - c.Pos);
            c.LinkDir = c.LinkPos.normalized;
            var normalLocal = (inv2 * stopNormal).normalized;
            c.LinkRot = Quaternion.FromToRotation(Vector3.right, normalLocal);
        }

        /// <summary>
        /// Moves the craft up so the lowest corner of any part's bounds sits
        /// at a fixed height in the editor's space.
        /// </summary>
        private void LiftOffFloor()
        {
            // Finds the lowest world y over every part's bounds corners.
            var low = float.MaxValue;
            foreach (var p in Parts)
            {
                // All eight corners of the part's bounds.
                var bx = PartGeometry.For(p.Info).Bounds;
                // Bits 0, 1 and 2 of i pick min or max on x, y and z, so i runs through all eight
                // corners. For example, i = 5 is max x, min y, max z.
                for (var i = 0; i < 8; i++)
                {
                    low = Mathf.Min(low, (p.Pos + p.Rot * new Vector3(
                        (i & 1) == 0 ? bx.min.x : bx.max.x,
                        (i & 2) == 0 ? bx.min.y : bx.max.y,
                        (i & 4) == 0 ? bx.min.z : bx.max.z)).y);
                }
            }
            // The lowest corner is moved to 4 m in the SPH and 2 m in the VAB. Every part moves by
            // the same amount.
            var floor = Facility == EditorFacility.SPH ? 4f : 2f;
            var lift = new Vector3(0, floor - low, 0);
            foreach (var p in Parts)
            {
                p.Pos += lift;
            }
        }

        // ---- staging ----

        private static bool Stageable(Placed p)
        {
            var pp = p.Prefab;
            // These are the parts that 'stages' accepts and that are checked for missing stages.
            return pp.hasStagingIcon
                || PartCatalog.IsEngine(pp)
                || PartCatalog.IsDecoupler(pp)
                || PartCatalog.IsParachute(pp)
                || PartCatalog.IsClamp(pp)
                || PartCatalog.IsFairing(pp);
        }

        private static bool IsRadialDecoupler(Placed p)
        {
            // A decoupler counts as radial when it is surface-mounted or has an anchored decoupler
            // module, even if stacked.
            return PartCatalog.IsDecoupler(p.Prefab)
                && (p.Surface || p.Prefab.FindModuleImplementing<ModuleAnchoredDecoupler>() != null);
        }

        private static bool IsStackDecoupler(Placed p)
        {
            return PartCatalog.IsDecoupler(p.Prefab) && !IsRadialDecoupler(p);
        }

        /// <summary>Stack decouplers between the root and the part.</summary>
        private static int StackDecouplersAbove(Placed p, bool inclusive)
        {
            var n = 0;
            for (var c = inclusive ? p : p.Parent; c != null; c = c.Parent)
            {
                if (IsStackDecoupler(c))
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>The first decoupler above the part, or itself.</summary>
        private static Placed GoverningDecoupler(Placed p)
        {
            // Starts at the part itself, so a decoupler governs itself. Returns null when none
            // lies between the part and the root.
            for (var c = p; c != null; c = c.Parent)
            {
                if (PartCatalog.IsDecoupler(c.Prefab))
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// The decoupler an engine's lowest (downward) node leads to: the
        /// parent's governing decoupler when that node holds the parent,
        /// else the first decoupler found below it.
        /// </summary>
        private static Placed BlockingDecoupler(Placed engine)
        {
            Placed node = null;
            AttachNode engineNode = null;
            // The node with the lowest orientation.y is the engine's downward node. It must point
            // down clearly (y ≤ −0.5) and hold a part, or there is no blocking decoupler.
            foreach (var n in engine.Prefab.attachNodes)
            {
                if (engineNode == null || n.orientation.y < engineNode.orientation.y)
                {
                    engineNode = n;
                }
            }
            if (engineNode == null || engineNode.orientation.y > -0.5f || !engine.Nodes.TryGetValue(engineNode.id, out node))
            {
                return null;
            }
            // When the engine sits on its parent through that node, the decoupler that blocks it
            // is the first one at or above the parent.
            if (node == engine.Parent)
            {
                return GoverningDecoupler(node);   // stacked directly below it
            }

            // Otherwise the search goes breadth-first down through the children from the part on
            // that node. The nearest decoupler by tree level is returned, or null if none hangs
            // below.
            var queue = new Queue<Placed>();
            queue.Enqueue(node);
            while (queue.Count > 0)
            {
                var c = queue.Dequeue();
                if (PartCatalog.IsDecoupler(c.Prefab))
                {
                    return c;
                }
                foreach (var child in c.Children)
                {
                    queue.Enqueue(child);
                }
            }
            return null;
        }

        private void PlanStaging(Args spec)
        {
            // Each 'stages' entry is a list of ids or a single id. Each id brings in all of its
            // copies, which fire together.
            var stages = spec.List("stages");
            var assigned = new HashSet<Placed>();

            if (stages != null && stages.Count > 0)
            {
                foreach (var entry in stages)
                {
                    var group = new List<Placed>();
                    var ids = entry as List<object>;
                    if (!(entry is List<object>))
                    {
                        ids = new List<object> { entry };
                    }
                    foreach (var o in ids)
                    {
                        // Non-string ids are converted with Convert.ToString, so a number such as
                        // 3 matches the id "3".
                        var id = Convert.ToString(o);
                        List<Placed> parts;
                        if (!groups.TryGetValue(id, out parts))
                        {
                            throw new ApiException("stages: unknown part id '" + id + "'.");
                        }
                        foreach (var p in parts)
                        {
                            if (!Stageable(p))
                            {
                                throw new ApiException("stages: '" + id + "' (" + p.Info.title + ") is not a stageable part (engines, decouplers, parachutes, launch clamps and fairings are).");
                            }
                            // A copy can be assigned only once, whether its id repeats inside one
                            // stage or across stages.
                            if (!assigned.Add(p))
                            {
                                throw new ApiException("stages: '" + id + "' is listed twice.");
                            }
                            group.Add(p);
                        }
                    }
                    // An entry that adds nothing, such as an empty list, makes no stage.
                    if (group.Count > 0)
                    {
                        Firing.Add(group);
                    }
                }

                // Stageable parts left out are not an error. They are collected into one last
                // stage, and the warning names their ids once each.
                var missing = new List<Placed>();
                foreach (var p in Parts)
                {
                    if (Stageable(p) && !assigned.Contains(p))
                    {
                        missing.Add(p);
                    }
                }
                if (missing.Count > 0)
                {
                    var ids = new HashSet<string>();
                    foreach (var p in missing)
                    {
                        ids.Add(p.Id);
                    }
                    Warnings.Add("Stageable parts missing from 'stages' were put in an extra final stage: " + string.Join(", ", new List<string>(ids).ToArray()));
                    Firing.Add(missing);
                }
            }
            else
            {
                AutoStage();
            }

            // Firing index s becomes stage n − 1 − s. With 3 groups, the first fires as stage 2
            // and the last as stage 0. StageSlot is the position inside the group.
            var n = Firing.Count;
            for (var s = 0; s < n; s++)
            {
                var slot = 0;
                foreach (var p in Firing[s])
                {
                    p.Staged = true;
                    p.Stage = n - 1 - s;
                    p.StageSlot = slot++;
                }
            }
            // Stage values for unstaged parts, and decoupler indices, are then pushed down the
            // tree from the root.
            SpreadStageInfo(Parts[0], -1, -1);
        }

        /// <summary>
        /// Builds a firing order: launch clamps and engines nothing can drop,
        /// then the decoupler chains with their engines (and the fairings
        /// they throw), unmatched fairings with the first stack decoupler or
        /// on their own, leftover fairings, the parachutes last, and any
        /// other part with a staging icon just before the parachutes.
        /// </summary>
        private void AutoStage()
        {
            var assigned = new HashSet<Placed>();
            var engines = new Dictionary<Placed, List<Placed>>();
            var clamps = new List<Placed>();
            var chutes = new List<Placed>();
            var shells = new List<Placed>();
            var chains = new List<List<Placed>>();
            var chainSeen = new HashSet<List<Placed>>();
            // Engine to the separator that throws the interstage shell around it. This takes
            // priority over the normal engine rules below.
            var staging = new Dictionary<Placed, Placed>();

            // An engine inside an interstage shell fires with that shell's
            // separator.
            foreach (var plan in fairingPlans)
            {
                if (plan.Value.Closing != null && plan.Value.Separator != null)
                {
                    foreach (var inside in plan.Value.Inside)
                    {
                        if (PartCatalog.IsEngine(inside.Prefab))
                        {
                            staging[inside] = plan.Value.Separator;
                        }
                    }
                }
            }
            // Each part lands in the first category that fits: parachute, fairing, clamp,
            // decoupler, then engine. A decoupler that is also an engine is staged as a decoupler.
            foreach (var p in Parts)
            {
                var pp = p.Prefab;
                if (PartCatalog.IsParachute(pp))
                {
                    chutes.Add(p);
                }
                else if (PartCatalog.IsFairing(pp))
                {
                    shells.Add(p);
                }
                else if (PartCatalog.IsClamp(pp))
                {
                    clamps.Add(p);
                }
                else if (PartCatalog.IsDecoupler(pp))
                {
                    // Decoupler copies share one Group list, so one symmetric group adds one
                    // chain.
                    if (chainSeen.Add(p.Group))
                    {
                        chains.Add(p.Group);
                    }
                }
                else if (PartCatalog.IsEngine(pp))
                {
                    // Short-burning solids go with the decoupler above them;
                    // other engines with the one their lowest node leads to.
                    var owner = staging.TryGetValue(p, out var released) ? released
                        : PartCatalog.SolidBurnSeconds(pp) < 8 ? GoverningDecoupler(p) : BlockingDecoupler(p);
                    if (owner == null)
                    {
                        // An engine no decoupler can release fires in the first stage with the
                        // clamps.
                        clamps.Add(p);  // nothing above it can drop it
                    }
                    else
                    {
                        List<Placed> list;
                        if (!engines.TryGetValue(owner, out list))
                        {
                            engines[owner] = list = new List<Placed>();
                        }
                        list.Add(p);
                    }
                }
            }

            // Chains with more stack decouplers above them first; then radial
            // before stack; then deeper, then later-listed parts first.
            chains.Sort((a, b) =>
            {
                // Each group is ranked by its first copy. Example: a radial decoupler under one
                // stack decoupler counts 1, and so does a stack decoupler directly on the root,
                // since it counts itself. They tie, so the radial group fires first.
                var an = a[0];
                var bn = b[0];
                var ar = IsRadialDecoupler(an);
                var br = IsRadialDecoupler(bn);
                var ad = StackDecouplersAbove(an, !ar);
                var bd = StackDecouplersAbove(bn, !br);
                if (ad != bd)
                {
                    return bd.CompareTo(ad);
                }
                if (ar != br)
                {
                    return ar ? -1 : 1;   // radial chains first
                }
                if (an.Depth != bn.Depth)
                {
                    return bn.Depth.CompareTo(an.Depth);
                }
                return bn.Order.CompareTo(an.Order);
            });

            // Clamps, and engines with no decoupler, form the first stage when there are any.
            if (clamps.Count > 0)
            {
                Firing.Add(clamps);
            }

            // Bases whose interstage shell has a separator are grouped under that separator. All
            // other bases go to rest.
            var shellAt = new Dictionary<Placed, List<Placed>>();  // separator -> the bases it throws
            var rest = new List<Placed>();    // with the first stack decoupler
            foreach (var p in shells)
            {
                FairingPlan plan;
                if (fairingPlans.TryGetValue(p, out plan) && plan.Closing != null && plan.Separator != null)
                {
                    List<Placed> throwing;
                    if (!shellAt.TryGetValue(plan.Separator, out throwing))
                    {
                        shellAt[plan.Separator] = throwing = new List<Placed>();
                    }
                    throwing.Add(p);
                }
                else
                {
                    rest.Add(p);
                }
            }

            // With no loose fairings there is nothing to place, so the flag starts as already
            // done.
            var restStaged = rest.Count == 0;
            foreach (var chain in chains)
            {
                // A stage holds the chain's copies, the engines owned by any of them, and the
                // shells any of them throws. Thrown shells are removed from shellAt so that they
                // are not staged twice.
                var stage = new List<Placed>(chain);
                foreach (var link in chain)
                {
                    List<Placed> chainEngines;
                    if (engines.TryGetValue(link, out chainEngines))
                    {
                        stage.AddRange(chainEngines);
                    }
                    List<Placed> thrown;
                    if (shellAt.TryGetValue(link, out thrown))
                    {
                        stage.AddRange(thrown);
                        shellAt.Remove(link);
                    }
                }

                // Unmatched fairings go with the first stack decoupler.
                if (!restStaged && IsStackDecoupler(chain[0]))
                {
                    stage.AddRange(rest);
                    restStaged = true;
                }
                Firing.Add(stage);
            }

            // Without any stack decoupler chain, loose fairings get a stage of their own after the
            // chains.
            if (!restStaged)
            {
                Firing.Add(rest);
            }
            foreach (var chain in shellAt.Values)
            {
                Firing.Add(chain);  // separator not among the chains
            }
            // Parachutes form the last stage.
            if (chutes.Count > 0)
            {
                Firing.Add(chutes);
            }

            foreach (var stage in Firing)
            {
                foreach (var p in stage)
                {
                    assigned.Add(p);
                }
            }
            // Parts with a staging icon that no rule took, apart from engines, are put in one
            // stage. It goes just before the parachutes, or last when there are none. Max keeps
            // the index at 0 for an empty Firing.
            var spare = new List<Placed>();
            foreach (var p in Parts)
            {
                if (!assigned.Contains(p) && p.Prefab.hasStagingIcon && !PartCatalog.IsEngine(p.Prefab))
                {
                    spare.Add(p);
                }
            }
            if (spare.Count > 0)
            {
                Firing.Insert(Math.Max(0, Firing.Count - (chutes.Count > 0 ? 1 : 0)), spare);
            }
        }

        private static void SpreadStageInfo(Placed p, int carried, int sep)
        {
            // Walks the tree depth-first from the root. A staged decoupler sets sep to its own
            // stage, and a staged part with inverseStageCarryover sets the carried stage. An
            // unstaged part takes the carried stage, which is −1 when nothing above set one.
            // Example: under a decoupler at stage 1, every part gets sepI 1 until another
            // decoupler is met.
            if (p.Staged)
            {
                if (PartCatalog.IsDecoupler(p.Prefab))
                {
                    sep = p.Stage;
                }
                if (p.Prefab.inverseStageCarryover)
                {
                    carried = p.Stage;
                }
            }
            else
            {
                p.Stage = carried;
            }
            p.SepIndex = sep;
            foreach (var c in p.Children)
            {
                SpreadStageInfo(c, carried, sep);
            }
        }

        // ---- output ----

        private ConfigNode Emit()
        {
            var root = new ConfigNode();
            root.AddValue("ship", Name);
            root.AddValue("version", Versioning.version_major + "." + Versioning.version_minor + "." + Versioning.Revision);
            // Newlines become '¨', so the description stays on a single line in the text.
            root.AddValue("description", Description.Replace('\n', '\u00a8'));
            root.AddValue("type", Facility.ToString());
            root.AddValue("size", "0,0,0");
            root.AddValue("steamPublishedFileId", "0");
            root.AddValue("persistentId", ((uint)rng.Next(1000000, int.MaxValue)).ToString());
            root.AddValue("rot", "0,0,0,1");
            var flagUrl = HighLogic.CurrentGame != null ? HighLogic.CurrentGame.flagURL : null;
            // Falls back to the default flag when no game is loaded or the game has no flag.
            root.AddValue("missionFlag", !string.IsNullOrEmpty(flagUrl) ? flagUrl : "Squad/Flags/default");
            root.AddValue("vesselType", "Debris");

            foreach (var p in Parts)
            {
                var part = root.AddNode("PART");
                part.AddValue("part", p.Ref);
                part.AddValue("partName", "Part");
                part.AddValue("persistentId", p.PersistentId.ToString());
                part.AddValue("pos", KSPUtil.WriteVector(p.Pos));
                part.AddValue("attPos", "0,0,0");
                // The part's transform relative to its parent.
                var attPos0 = p.Parent == null
                    ? p.Pos
                    : Quaternion.Inverse(p.Parent.Rot) * (p.Pos - p.Parent.Pos);
                var attRot0 = p.Parent == null
                    ? p.Rot
                    : Quaternion.Inverse(p.Parent.Rot) * p.Rot;
                part.AddValue("attPos0", KSPUtil.WriteVector(attPos0));
                part.AddValue("rot", KSPUtil.WriteQuaternion(p.Rot));
                part.AddValue("attRot", "0,0,0,1");
                part.AddValue("attRot0", KSPUtil.WriteQuaternion(attRot0));
                part.AddValue("mir", KSPUtil.WriteVector(p.Mir));
                // Mirror pairs, and single parts in the SPH, are written as mirror symmetry.
                // Everything else is written as radial.
                var mirrored = p.MirrorSym || (p.Group.Count == 1 && Facility == EditorFacility.SPH);
                part.AddValue("symMethod", mirrored ? "Mirror" : "Radial");
                part.AddValue("autostrutMode", p.AutoStrut);
                part.AddValue("rigidAttachment", p.Rigid ? "True" : "False");
                part.AddValue("istg", p.Stage.ToString());
                part.AddValue("resPri", "0");
                // dstg is never negative. sidx and sqor are −1 for parts that are not in any
                // stage.
                part.AddValue("dstg", Math.Max(0, p.Stage).ToString());
                part.AddValue("sidx", (p.Staged ? p.StageSlot : -1).ToString());
                part.AddValue("sqor", (p.Staged ? p.Stage : -1).ToString());
                part.AddValue("sepI", p.SepIndex.ToString());
                part.AddValue("attm", p.Surface ? "1" : "0");
                part.AddValue("sameVesselCollision", "False");
                part.AddValue("modCost", "0");
                part.AddValue("modMass", "0");
                part.AddValue("modSize", "0,0,0");

                // One 'link' per child and one 'sym' per other copy, all using Ref, which joins
                // the part name and CraftId.
                foreach (var c in p.Children)
                {
                    part.AddValue("link", c.Ref);
                }
                foreach (var copy in p.Group)
                {
                    if (copy != p)
                    {
                        part.AddValue("sym", copy.Ref);
                    }
                }
                if (p.Surface && p.Parent != null)
                {
                    // Always the part's own surface node.
                    part.AddValue("srfN", p.Prefab.srfAttachNode.id + "," + p.Parent.Ref);
                }
                // attN lines follow the prefab's node order and name the neighbour on each used
                // node. srfN is written separately above for surface parts.
                foreach (var n in p.Prefab.attachNodes)
                {
                    Placed target;
                    if (p.Nodes.TryGetValue(n.id, out target))
                    {
                        part.AddValue("attN", n.id + "," + target.Ref);
                    }
                }

                part.AddNode("EVENTS");
                part.AddNode("ACTIONS");

                // Written before PARTDATA, so the fairing module nodes come ahead of it in the
                // PART.
                Shell(p, part);

                // PARTDATA holds a linked part's local ray: 'tgt' is the
                // target's CraftId, 'tpersID' its persistent id, 'pos' the
                // far end in the part's own frame, 'rot' and 'dir' its
                // orientation and direction.
                var data = part.AddNode("PARTDATA");
                if (p.LinkTarget != null)
                {
                    data.AddValue("tgt", p.LinkTarget.CraftId.ToString());
                    data.AddValue("tpersID", p.LinkTarget.PersistentId.ToString());
                    data.AddValue("pos", KSPUtil.WriteVector(p.LinkPos));
                    data.AddValue("rot", KSPUtil.WriteQuaternion(p.LinkRot));
                    data.AddValue("dir", KSPUtil.WriteVector(p.LinkDir));
                }
            }
            return root;
        }

        /// <summary>
        /// Everything reached through one of a part's nodes, through parents
        /// and children but not back through the part itself.
        /// </summary>
        private static List<Placed> Beyond(Placed from, string node)
        {
            var found = new List<Placed>();
            Placed start;
            // An unused node gives an empty list. The start part and 'from' are marked seen first,
            // so the search never crosses back through 'from'.
            if (!from.Nodes.TryGetValue(node, out start) || start == null)
            {
                return found;
            }
            var seen = new HashSet<Placed>(new[] { from, start });
            var queue = new Queue<Placed>();
            queue.Enqueue(start);
            // A breadth-first walk along both parent and child links, collecting the whole
            // connected piece on that side.
            while (queue.Count > 0)
            {
                var p = queue.Dequeue();
                found.Add(p);
                if (p.Parent != null && seen.Add(p.Parent))
                {
                    queue.Enqueue(p.Parent);
                }
                foreach (var c in p.Children)
                {
                    if (seen.Add(c))
                    {
                        queue.Enqueue(c);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// A part's outline points measured from the fairing's axis: each as
        /// (height along the axis above the pivot, distance off the axis).
        /// </summary>
        private static List<Vector2> Seen(Placed q, Placed basePart, ModuleProceduralFairing m, bool shrouds)
        {
            var fromBase = Quaternion.Inverse(basePart.Rot);
            // An axis of zero length falls back to local up.
            var axis = m.axis.sqrMagnitude > 0 ? m.axis.normalized : Vector3.up;
            var pts = new List<Vector2>();
            foreach (var local in PartGeometry.Outline(q.Info, shrouds, q.Spec != null ? q.Spec.Str("variant", null) : null))
            {
                // Each outline point, scaled by the part's Mir, is taken to world space, then into
                // the base's frame, and measured from the fairing pivot. Example: a point 2 m
                // above the pivot and 0.5 m off the axis becomes (2, 0.5).
                var v = fromBase * (q.Pos + q.Rot * Vector3.Scale(local, q.Mir) - basePart.Pos) - m.pivot;
                var along = Vector3.Dot(v, axis);
                pts.Add(new Vector2(along, (v - axis * along).magnitude));
            }
            return pts;
        }

        /// <summary>
        /// An engine with a jettisonable shroud that is shown: one with a
        /// part attached on a downward node.
        /// </summary>
        private static bool ShowsShroud(Placed q)
        {
            if (!PartCatalog.IsEngine(q.Prefab) || q.Prefab.FindModuleImplementing<ModuleJettison>() == null)
            {
                return false;
            }
            // The shroud counts as shown only when a part sits on a node pointing clearly down (y
            // < −0.5).
            foreach (var n in q.Prefab.attachNodes)
            {
                if (n.orientation.y < -0.5f && q.Nodes.ContainsKey(n.id))
                {
                    return true;
                }
            }
            return false;
        }

        private void PlanFairings()
        {
            foreach (var p in Parts)
            {
                int index = -1;
                ModuleProceduralFairing m = null;
                // The first procedural fairing module and its index are kept. Shell later writes
                // placeholder modules up to that index.
                for (var i = 0; i < p.Prefab.Modules.Count; i++)
                {
                    var f = p.Prefab.Modules[i] as ModuleProceduralFairing;
                    if (f != null)
                    {
                        index = i;
                        m = f;
                        break;
                    }
                }
                if (m == null)
                {
                    continue;
                }

                var plan = new FairingPlan { Module = m, Index = index, Spec = p.Spec != null ? p.Spec.Obj("fairing") : null };
                // Bare means "fairing": false was given. Manual means a fairing object with height
                // or radius. The plan is stored even when bare, so that Shell can see it and skip
                // the part.
                plan.Bare = plan.Spec == null && p.Spec != null && p.Spec.Has("fairing") && !p.Spec.Bool("fairing", true);
                plan.Manual = plan.Spec != null && (plan.Spec.Has("height") || plan.Spec.Has("radius"));
                fairingPlans[p] = plan;
                if (plan.Bare)
                {
                    continue; // no shell
                }

                var bottom = FindNode(p.Prefab, "bottom");
                plan.Down = bottom != null ? bottom.id : null;

                // Everything reached through the base's nodes other than the
                // bottom one.
                var above = new List<Placed>();
                var seen = new HashSet<Placed>();
                foreach (var n in p.Prefab.attachNodes)
                {
                    if (n.id == plan.Down || !p.Nodes.ContainsKey(n.id))
                    {
                        continue;
                    }
                    foreach (var q in Beyond(p, n.id))
                    {
                        if (seen.Add(q))
                        {
                            above.Add(q);
                        }
                    }
                }

                var interstage = plan.Spec != null ? plan.Spec.Raw("interstage") : null;
                // A string names an id: the copy nearest this base is the closing part, and it
                // must be reachable above the base. Boolean false turns automatic closing off, and
                // so does a manual size.
                var named = interstage as string;
                if (named != null)
                {
                    List<Placed> copies;
                    if (!groups.TryGetValue(named, out copies))
                    {
                        throw new ApiException("'" + p.Id + "': fairing.interstage names '" + named + "', and no part has that id.");
                    }
                    var stop = Nearest(copies, p.Pos);
                    if (!seen.Contains(stop))
                    {
                        throw new ApiException("'" + p.Id + "': fairing.interstage names '" + named + "', which is not above the fairing base (it must be reached through the base's top node or its interstage nodes).");
                    }
                    plan.Closing = stop;
                }
                else if (!(interstage is bool && !((bool)interstage)) && !plan.Manual)
                {
                    plan.Closing = UpperStage(p, plan, above);
                }

                // Without a closing part, the shell covers everything above. With one, it covers
                // only what lies between the base and that part.
                plan.Inside = plan.Closing == null ? above : Enclosed(p, plan.Down, plan.Closing);
                // The separator is the first decoupler on the tree path from the closing part to
                // the part under the base, so it is the part that drops the shell with the lower
                // stage.
                if (plan.Closing != null && plan.Down != null && p.Nodes.TryGetValue(plan.Down, out var base2) && base2 != null)
                {
                    plan.Separator = FirstDecoupler(plan.Closing, base2);
                }
            }
        }

        /// <summary>
        /// The part an interstage shell should close on: first the lowest
        /// downward-pointing engine above the base; then, among the parts
        /// not below that engine, the lowest one starting no more than
        /// 0.3 m under the engine's top whose width near its own bottom is
        /// at least three quarters of the base radius.
        /// </summary>
        private static Placed UpperStage(Placed p, FairingPlan plan, List<Placed> above)
        {
            var m = plan.Module;
            var axis = m.axis.sqrMagnitude > 0 ? m.axis.normalized : Vector3.up;
            var fromBase = Quaternion.Inverse(p.Rot);

            Placed best = null;
            var bestLow = float.MaxValue;
            var bestHigh = 0f;
            foreach (var engine in above)
            {
                // Keeps engines whose down direction, in the base's frame, lies within about 45°
                // of pointing against the fairing axis. Of these, the one whose outline starts
                // lowest wins.
                if (!PartCatalog.IsEngine(engine.Prefab) || Vector3.Dot(fromBase * (engine.Rot * Vector3.down), axis) > -0.7f)
                {
                    continue;
                }
                var lo = float.MaxValue;
                var hi = float.MinValue;
                foreach (var v in Seen(engine, p, m, shrouds: ShowsShroud(engine)))
                {
                    lo = Mathf.Min(lo, v.x);
                    hi = Mathf.Max(hi, v.x);
                }
                if (lo < bestLow)
                {
                    best = engine;
                    bestLow = lo;
                    bestHigh = hi;
                }
            }
            if (best == null)
            {
                return null;
            }

            // What hangs below the engine's downward nodes cannot close the shell.
            var belowEngine = new HashSet<Placed>();
            foreach (var n in best.Prefab.attachNodes)
            {
                if (n.orientation.y < -0.5f && best.Nodes.ContainsKey(n.id))
                {
                    foreach (var q in Beyond(best, n.id))
                    {
                        belowEngine.Add(q);
                    }
                }
            }
            Placed stop = null;
            var stopLow = float.MaxValue;
            foreach (var q in above)
            {
                // Compound parts, the engine itself and whatever hangs below it are skipped.
                if (q == best || belowEngine.Contains(q) || q.Prefab is CompoundPart)
                {
                    continue;
                }
                var pts = Seen(q, p, m, shrouds: false);
                var lo = float.MaxValue;
                foreach (var v in pts)
                {
                    lo = Mathf.Min(lo, v.x);
                }
                // A candidate must start no lower than 0.3 m under the engine's top, and lower
                // than the best found so far.
                if (lo < bestHigh - 0.3f || lo >= stopLow)
                {
                    continue;
                }
                var width = 0f;
                foreach (var v in pts)
                {
                    if (v.x <= lo + 0.5f)
                    {
                        width = Mathf.Max(width, v.y);
                    }
                }
                // Width is the largest radius within 0.5 m above the candidate's lowest point.
                // Example: with a base radius of 1.25 m it must reach 0.9375 m.
                if (width >= 0.75f * m.baseRadius)
                {
                    stop = q;
                    stopLow = lo;
                }
            }
            return stop;
        }

        /// <summary>
        /// Everything reached from the base's nodes other than the bottom
        /// one, stopping at the closing part.
        /// </summary>
        private static List<Placed> Enclosed(Placed p, string down, Placed closing)
        {
            // The closing part is pre-seen, so it is neither listed nor crossed, and the walk
            // stops there. The base's bottom neighbour is left out, so the lower stage is not
            // reached either.
            var seen = new HashSet<Placed> { p, closing };
            var list = new List<Placed>();
            var queue = new Queue<Placed>();
            foreach (var pair in p.Nodes)
            {
                if (pair.Key != down && pair.Value != null && seen.Add(pair.Value))
                {
                    queue.Enqueue(pair.Value);
                }
            }
            while (queue.Count > 0)
            {
                var c = queue.Dequeue();
                list.Add(c);
                if (c.Parent != null && seen.Add(c.Parent))
                {
                    queue.Enqueue(c.Parent);
                }
                foreach (var child in c.Children)
                {
                    if (seen.Add(child))
                    {
                        queue.Enqueue(child);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// The first decoupler on the path between two parts, not counting
        /// the first part itself.
        /// </summary>
        private static Placed FirstDecoupler(Placed from, Placed to)
        {
            var chain = new List<Placed>();
            // The ancestors of 'from' are collected. A walk up from 'to' then stops at the first
            // shared ancestor, and the chain above it is trimmed off. Without a shared ancestor
            // the result is null.
            for (var c = from; c != null; c = c.Parent)
            {
                chain.Add(c);
            }
            var path = new List<Placed>();
            var joined = false;
            for (var c = to; c != null; c = c.Parent)
            {
                var i = chain.IndexOf(c);
                if (i >= 0)
                {
                    chain.RemoveRange(i + 1, chain.Count - i - 1);
                    joined = true;
                    break;
                }
                path.Add(c);
            }
            if (!joined)
            {
                return null;
            }
            path.Reverse();
            // The path runs from 'from' up to the shared ancestor and back down to 'to'. Index 0
            // is 'from' itself, which is skipped.
            var order = new List<Placed>(chain);
            order.AddRange(path);
            for (var i = 1; i < order.Count; i++)
            {
                if (PartCatalog.IsDecoupler(order[i].Prefab))
                {
                    return order[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the fairing module with its XSECTION rings for a fairing
        /// base this build gave a shell, preceded by name-only nodes for the
        /// modules before it.
        /// </summary>
        private void Shell(Placed p, ConfigNode part)
        {
            FairingPlan plan;
            if (!fairingPlans.TryGetValue(p, out plan) || plan.Bare)
            {
                return;
            }
            var m = plan.Module;
            var spec = plan.Spec;
            var baseRadius = m.baseRadius;
            var maxRadius = m.maxRadius;
            var cap = m.capRadius;
            // Ring spacing limits come from the module, with at least 0.05 m for the smallest
            // step. The largest step is never below the smallest.
            var stepLeast = Mathf.Max(Bin, m.xSectionHeightMin);
            var stepMost = Mathf.Max(stepLeast, m.xSectionHeightMax);

            // Everything the shell must cover, measured from the base.
            var points = new List<Vector2>();   // (up from the base, off the axis)
            var tallest = 0f;
            var widest = 0f;
            foreach (var q in plan.Inside)
            {
                foreach (var v in Seen(q, p, m, shrouds: ShowsShroud(q)))
                {
                    // Points more than 0.05 m below the base are dropped, so parts hanging under
                    // it do not widen the shell.
                    if (v.x < -0.05f)
                    {
                        continue;   // below the base
                    }
                    points.Add(v);
                    tallest = Mathf.Max(tallest, v.x);
                    widest = Mathf.Max(widest, v.y);
                }
            }

            List<Vector2> shell;
            string shape;
            if (plan.Manual)
            {
                // Height and radius given outright.
                var radius = Mathf.Clamp((float)spec.Num("radius", Mathf.Max(baseRadius, widest + 0.12f)), baseRadius, maxRadius);
                var straightTo = Mathf.Max(1.2f * stepLeast, 1.65f * radius);
                var height = Mathf.Max((float)spec.Num("height", tallest + 0.15f + straightTo), 2f * stepLeast + 0.5f * radius);
                shell = ByHand(baseRadius, radius, height, cap, stepLeast, stepMost);
                shape = "set by hand";
            }
            else if (plan.Closing != null)
            {
                // An interstage shell: wraps what is between the base and
                // the closing part, ending at the closing part's foot.
                var stage = Seen(plan.Closing, p, m, shrouds: false);
                var low = float.MaxValue;
                foreach (var v in stage)
                {
                    low = Mathf.Min(low, v.x);
                }
                // The shell ends 0.15 m above the closing part's lowest point. If that is still
                // under one smallest step, the closing part starts at or below the base, and no
                // shell is made.
                var closingHigh = low + 0.15f;
                if (closingHigh < stepLeast)
                {
                    Warnings.Add("The fairing base '" + p.Id + "' was to end its shell on '" + plan.Closing.Id + "', but that part starts at the base itself or below it, so no shell was made. Name a part higher up (\"fairing\": {\"interstage\": \"id\"}), or leave the base bare.");
                    return;
                }
                // The end ring's radius is the closing part's widest point up to 0.05 m above the
                // end height, plus 1 cm. It is limited to the maximum radius, with a warning.
                var widestClosing = 0f;
                foreach (var v in stage)
                {
                    if (v.x <= closingHigh + Bin)
                    {
                        widestClosing = Mathf.Max(widestClosing, v.y);
                    }
                }
                widestClosing += 0.01f;
                if (widestClosing > maxRadius)
                {
                    Warnings.Add("The fairing base '" + p.Id + "' cannot reach out to '" + plan.Closing.Id + "' (" + Math.Round(2f * widestClosing, 2) + " m across; this base makes a shell no wider than " + Math.Round(2f * maxRadius, 2) + " m). Use a larger fairing base.");
                    widestClosing = maxRadius;
                }
                // Points at or above the end height, less 3 cm, are left to the end ring.
                points.RemoveAll(v => v.x > closingHigh - 0.03f);
                shell = Fit(points, baseRadius, new List<Vector2> { new Vector2(closingHigh, widestClosing) }, stepLeast, stepMost);
                shape = "an interstage: round what is between the base and '" + plan.Closing.Id + "', ending on '" + plan.Closing.Id + "'";
            }
            else
            {
                if (plan.Inside.Count == 0)
                {
                    Warnings.Add("The fairing base '" + p.Id + "' has nothing on its top node to cover, so no shell was made. Put the payload on it (\"on\": \"" + p.Id + "\", \"node\": \"top\", or build the payload first and the base under it), or give \"fairing\": {\"height\": .., \"radius\": ..}.");
                    return;
                }
                // Follows what it covers, then closes with a tapered cap
                // above the tallest part.
                if (widest + Clearance > maxRadius)
                {
                    Warnings.Add("What stands on the fairing base '" + p.Id + "' is " + Math.Round(2f * widest, 2) + " m across, and this base can make a shell no wider than " + Math.Round(2f * maxRadius, 2) + " m: it will stick out through it. Use a larger fairing base.");
                }
                var coneHigh = 0f;
                var midHigh = cap + Bin;
                foreach (var v in points)
                {
                    // coneHigh is the top of the height bin above the tallest point. Example: a
                    // tallest point at 2.43 m is in bin 48, so the cap starts at 2.45 m.
                    coneHigh = Mathf.Max(coneHigh, (Mathf.Floor(v.x / Bin) + 1) * Bin);
                    if (v.x >= tallest - 0.25f)
                    {
                        // midHigh is the widest point within 0.25 m of the top, plus clearance. It
                        // is at least 0.05 m over the cap radius and no more than the maximum
                        // radius.
                        midHigh = Mathf.Max(midHigh, v.y + Clearance);
                    }
                }
                midHigh = Mathf.Min(midHigh, maxRadius);

                // The cap: 1.65 times the radius above the cap radius high,
                // narrowing along a (1 - t^2)^0.62 curve.
                var straight = Mathf.Max(1.2f * stepLeast, 1.65f * (midHigh - cap));
                // Example: midHigh 1.0, cap 0.1 and smallest step 0.1 give straight = 1.485 and
                // ceil(1.485 / 0.3) = 5 cap rings. The last ring is the cap radius itself.
                var steps = Mathf.Clamp(Mathf.CeilToInt(straight / (0.3f * Mathf.Max(midHigh, 0.4f))), 4, 9);
                shell = new List<Vector2> { new Vector2(coneHigh, midHigh) };
                for (var i = 1; i <= steps; i++)
                {
                    var t = (float)i / steps;
                    shell.Add(new Vector2(coneHigh + straight * t, i == steps ? cap : Mathf.Max(cap, cap + (midHigh - cap) * Mathf.Pow(1 - t * t, 0.62f))));
                }
                // The cap rings serve as Fit's end rings, so the hull joins the covered outline to
                // the cap.
                shell = Fit(points, baseRadius, shell, stepLeast, stepMost);
                shape = "follows what it covers";
            }

            // No ring wider than the base allows.
            var widestRing = 0f;
            foreach (var v in shell)
            {
                widestRing = Mathf.Max(widestRing, v.y);
            }
            // Fit adds clearance, so a ring can come out wider than the base allows. Any such ring
            // is cut back to the maximum radius.
            if (widestRing > maxRadius + 0.001f)
            {
                for (var i = 0; i < shell.Count; i++)
                {
                    shell[i] = new Vector2(shell[i].x, Mathf.Min(shell[i].y, maxRadius));
                }
            }

            // The modules before the fairing module go out first, so the
            // fairing module keeps its index.
            for (var i = 0; i < plan.Index; i++)
            {
                part.AddNode("MODULE").AddValue("name", p.Prefab.Modules[i].moduleName);
            }

            var node = part.AddNode("MODULE");
            node.AddValue("name", m.moduleName);
            node.AddValue("isEnabled", "True");
            if (plan.Closing != null)
            {
                // The closing part's CraftId ties the shell to it, and the shell is marked capped.
                node.AddValue("interstageCraftID", plan.Closing.CraftId.ToString());
                node.AddValue("isCapped", "True");
            }
            foreach (var point in shell)
            {
                var x = node.AddNode("XSECTION");
                // "R" with the invariant culture writes the float so it reads back unchanged, with
                // a '.' decimal point.
                x.AddValue("h", point.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                x.AddValue("r", point.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            }

            // The summary reports the top ring's height and the clamped width, along with the part
            // count, ring count and shape.
            var fairing = new JObj()
                .Add("id", p.Id)
                .Add("height_m", Math.Round(shell[shell.Count - 1].x, 2))
                .Add("width_m", Math.Round(2 * Mathf.Min(widestRing, maxRadius), 2))
                .Add("parts_inside", plan.Inside.Count)
                .Add("rings", shell.Count)
                .Add("shape", shape);
            if (plan.Closing != null)
            {
                fairing.Add("ends_on", plan.Closing.Id);
                // Without a separator, the summary tells the user to stage the fairing by hand;
                // AutoStage then stages it with loose fairings.
                fairing.Add("thrown_off_with", plan.Separator != null ? plan.Separator.Id : "no decoupler was found between the two stages: stage the fairing yourself");
            }
            Fairings.Add(fairing);
        }

        /// <summary>
        /// A shell of given radius and height: the base radius, one ring
        /// stepping out to the radius, a cylinder, then a tapered cap
        /// 1.65 times the radius high.
        /// </summary>
        private static List<Vector2> ByHand(float least, float radius, float height, float cap, float stepLeast, float stepMost)
        {
            // Example: base radius 0.625, radius 1.0, height 4, cap 0.1, steps 0.1 to 0.5. The
            // step-out ring is at 0.45 m, and the cap section is 1.65 m tall starting at 2.35 m.
            // Cylinder rings are added at 0.95, 1.45, 1.95 and 2.35 m, then 6 cap rings up to 4.0
            // m.
            var shell = new List<Vector2> { new Vector2(0f, least) };
            var coneHigh = 0f;
            // No step-out ring when the radius exceeds the base radius by 2 cm or less.
            if (radius > least + 0.02f)
            {
                coneHigh = Mathf.Clamp((radius - least) * 1.2f, stepLeast, stepMost);
                shell.Add(new Vector2(coneHigh, radius));
            }
            // The cap height is 1.65 × radius. It is never under 1.2 smallest steps, and never
            // more than the room left above the step-out ring, unless that room is under the floor
            // of 1.2 steps.
            var straight = Mathf.Clamp(1.65f * radius, 1.2f * stepLeast, Mathf.Max(1.2f * stepLeast, height - coneHigh - 0.01f));
            var conical = height - straight;
            while (conical - coneHigh > 0.02f)
            {
                coneHigh = Mathf.Min(conical, coneHigh + stepMost);
                shell.Add(new Vector2(coneHigh, radius));
            }

            // Between 4 and 9 cap rings, fewer when the step size allows no more.
            var steps = Mathf.Clamp(Mathf.CeilToInt(straight / (0.3f * Mathf.Max(radius, 0.4f))), 4, 9);
            // The ring count is also capped so that no cap step is smaller than the smallest step,
            // with at least 2 rings.
            steps = Mathf.Max(2, Mathf.Min(steps, Mathf.FloorToInt(straight / stepLeast)));
            for (var i = 1; i <= steps; i++)
            {
                var t = (float)i / steps;
                var r = i == steps ? cap : Mathf.Max(cap, cap + (radius - cap) * Mathf.Pow(1 - t * t, 0.62f));
                shell.Add(new Vector2(conical + straight * t, r));
            }
            return shell;
        }

        /// <summary>
        /// A convex hull over the covered points (binned by height and pushed
        /// out by the clearance) and the given `end` rings, with close steps
        /// merged and long runs split to the largest ring spacing.
        /// </summary>
        private static List<Vector2> Fit(List<Vector2> points, float least, List<Vector2> end, float stepLeast, float stepMost)
        {
            var shellHigh = 0f;
            // The shell's top is the highest end ring. Outline points above it are ignored.
            foreach (var e in end)
            {
                shellHigh = Mathf.Max(shellHigh, e.x);
            }

            var outline = new Dictionary<int, float>();
            foreach (var v in points)
            {
                if (v.x > shellHigh)
                {
                    continue;   // the end rings take over here
                }
                // Points are binned by height in 0.05 m slots, keeping the largest radius in each
                // slot.
                var slot = Mathf.Max(0, Mathf.FloorToInt(v.x / Bin));
                float existing;
                outline[slot] = outline.TryGetValue(slot, out existing) ? Mathf.Max(existing, v.y) : v.y;
            }

            var rings = new List<Vector2> { new Vector2(0f, least) };
            // Each slot gives two rings, at its bottom and top edges, both at its radius plus
            // clearance. The bottom ring is kept just above 0 so it does not share a height with
            // the base ring. The top ring is kept just under the shell's top.
            foreach (var pair in outline)
            {
                rings.Add(new Vector2(Mathf.Max(0.001f, pair.Key * Bin), pair.Value + Clearance));
                rings.Add(new Vector2(Mathf.Min(shellHigh - 0.001f, (pair.Key + 1) * Bin), pair.Value + Clearance));
            }
            rings.AddRange(end);
            // Sorted by height; at equal heights the wider ring comes first, so the duplicate skip
            // below keeps the widest.
            rings.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : b.y.CompareTo(a.y));

            // Upper hull, one point per height.
            var hull = new List<Vector2>();
            foreach (var q in rings)
            {
                if (hull.Count > 0 && Mathf.Abs(hull[hull.Count - 1].x - q.x) < 1e-4f)
                {
                    continue;
                }
                // Turn ≥ 0 means a left turn or a straight line, so the middle point lies inside
                // and is dropped. Example: (0, 0.6), (1, 0.5), (2, 1.0) gives 0.6, so (1, 0.5)
                // goes and the shell bulges over it.
                while (hull.Count >= 2 && Turn(hull[hull.Count - 2], hull[hull.Count - 1], q) >= 0)
                {
                    hull.RemoveAt(hull.Count - 1);
                }
                hull.Add(q);
            }

            // A first ring crowded against the base is raised to the smallest step, but no higher
            // than half the next ring's height. Example: 0.001 with a next ring at 0.6 and step
            // 0.1 becomes 0.1.
            if (hull.Count > 2 && hull[1].x < stepLeast)
            {
                hull[1] = new Vector2(Mathf.Max(hull[1].x, Mathf.Min(stepLeast, 0.5f * hull[2].x)), hull[1].y);
            }

            // Two rings closer than 0.12 m become one: where the lines
            // through their neighbours meet, or else their midpoint.
            for (var i = 1; i + 2 < hull.Count; i++)
            {
                if (hull[i + 1].x - hull[i].x >= 0.12f)
                {
                    continue;
                }

                var a = hull[i - 1];
                var b = hull[i];
                var c = hull[i + 1];
                var e = hull[i + 2];
                Vector2 crossing;
                // The lines' crossing must lie at least 1 cm inside the outer neighbours' heights.
                // Otherwise the midpoint height with the larger radius is used.
                if (Meet(a, b, c, e, out crossing) && crossing.x > a.x + 0.01f && crossing.x < e.x - 0.01f)
                {
                    hull[i] = crossing;
                }
                else
                {
                    hull[i] = new Vector2(0.5f * (b.x + c.x), Mathf.Max(b.y, c.y));
                }
                hull.RemoveAt(i + 1);
                i--;
            }

            // Then split each run to at most the largest ring spacing.
            var shell = new List<Vector2> { hull[0] };
            for (var i = 1; i < hull.Count; i++)
            {
                var a = hull[i - 1];
                var b = hull[i];
                // Example: a 1.2 m gap with a 0.5 m largest step gives ceil(2.399) = 3 segments,
                // adding rings at 0.4 and 0.8 of the way. The −0.001 keeps an exact multiple such
                // as 1.0 / 0.5 at 2 segments instead of 3.
                var steps = Mathf.CeilToInt((b.x - a.x) / stepMost - 0.001f);
                for (var n = 1; n < steps; n++)
                {
                    shell.Add(Vector2.Lerp(a, b, (float)n / steps));
                }
                shell.Add(b);
            }
            return shell;
        }

        private static float Turn(Vector2 o, Vector2 a, Vector2 b)
        {
            // Z of the cross product of o→a and o→b. It is positive for a counter-clockwise turn
            // with height across and radius up, and zero for collinear points.
            return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
        }

        /// <summary>Where the lines a-b and c-d meet; false when parallel.</summary>
        private static bool Meet(Vector2 a, Vector2 b, Vector2 c, Vector2 d, out Vector2 m)
        {
            m = Vector2.zero;
            var r = b - a;
            var s = d - c;
            // The lines are treated as infinite, so the crossing can fall outside both segments.
            // The caller checks the range.
            var denom = r.x * s.y - r.y * s.x;
            if (Mathf.Abs(denom) < 1e-6f)
            {
                return false;
            }
            // t is the fraction along a→b where the lines meet, found from a 2D cross product.
            var t = ((c.x - a.x) * s.y - (c.y - a.y) * s.x) / denom;
            m = a + r * t;
            return true;
        }

        public List<object> StagingReport()
        {
            var list = new List<object>();
            // In firing order: the first group has the highest KSP stage number.
            for (var i = 0; i < Firing.Count; i++)
            {
                var names = new List<string>();
                var seen = new HashSet<string>();
                // Each id is listed once per stage, with its total copy count and title. 'fires'
                // counts from 1.
                foreach (var p in Firing[i])
                {
                    if (seen.Add(p.Id))
                    {
                        names.Add(p.Id + (p.Group.Count > 1 ? " x" + p.Group.Count : "") + " [" + p.Info.title + "]");
                    }
                }
                list.Add(new JObj().Add("fires", i + 1).Add("ksp_stage", Firing.Count - 1 - i).Add("activates", names));
            }
            return list;
        }

        public sealed class Placed
        {
            public string Id;
            /// <summary>
            /// The index of the parts entry, shared by all copies of that entry. AutoStage uses it
            /// as the last tie-break.
            /// </summary>
            public int Order;
            public AvailablePart Info;
            /// <summary>
            /// Set by NewPlaced. It appears in Ref and marks this part as a link target or fairing
            /// closing part.
            /// </summary>
            public uint CraftId;
            public uint PersistentId;
            /// <summary>
            /// Editor-space position of the part's origin, later raised by LiftOffFloor.
            /// </summary>
            public Vector3 Pos;
            public Quaternion Rot = Quaternion.identity;
            public Placed Parent;
            public readonly List<Placed> Children = new List<Placed>();
            public bool Surface;
            /// <summary>
            /// For surface parts, the world direction in which the part sticks out from its parent.
            /// A part mounted on this one continues that way.
            /// </summary>
            public Vector3 Outward = Vector3.right;
            /// <summary>
            /// This part's node id to the part on that node, filled on both sides of every stack
            /// joint.
            /// </summary>
            public readonly Dictionary<string, Placed> Nodes = new Dictionary<string, Placed>();
            /// <summary>
            /// The shared list of all copies from one entry, including this one.
            /// </summary>
            public List<Placed> Group;
            public bool Staged;
            /// <summary>
            /// −1 until staging assigns a stage, or SpreadStageInfo carries one down.
            /// </summary>
            public int Stage = -1;
            public int StageSlot = -1;
            public int SepIndex = -1;
            public Args Spec;
            /// <summary>
            /// The original this copy was reflected from. Build uses it to mirror later parts onto
            /// this copy.
            /// </summary>
            public Placed MirrorOf;
            public bool MirrorSym;
            /// <summary>
            /// Per-axis ±1 scale written as 'mir' and applied to node positions and outline points.
            /// </summary>
            public Vector3 Mir = Vector3.one;
            public Vector3 AttachPoint;
            /// <summary>
            /// The node on this part that touches its parent: the surface node for radial parts, or
            /// the chosen stack node.
            /// </summary>
            public AttachNode UsedNode;
            /// <summary>
            /// Parent's node that a stacked part sits on. A mirror copy reuses it on its new
            /// parent.
            /// </summary>
            public string ParentNodeId;
            public Placed LinkTarget;
            /// <summary>
            /// Far end of a linked part and its unit direction, both in the part's own frame.
            /// </summary>
            public Vector3 LinkPos;
            public Vector3 LinkDir;
            public Quaternion LinkRot = Quaternion.identity;
            public bool Rigid;
            public string AutoStrut = "Off";

            public Part Prefab { get { return Info.partPrefab; } }

            /// <summary>
            /// The part's name, an underscore and its CraftId. Link, sym, attachment and surface
            /// lines refer to parts by this.
            /// </summary>
            public string Ref { get { return Info.name + "_" + CraftId; } }

            /// <summary>
            /// Number of ancestors up to the root, recounted on each read.
            /// </summary>
            public int Depth
            {
                get
                {
                    var depth = 0;
                    for (var c = Parent; c != null; c = c.Parent)
                    {
                        depth++;
                    }
                    return depth;
                }
            }
        }

        private sealed class FairingPlan
        {
            public ModuleProceduralFairing Module;
            /// <summary>
            /// Position of the fairing module in the prefab's module list. Shell writes that many
            /// name-only modules first.
            /// </summary>
            public int Index;
            public Args Spec;
            public bool Bare;
            public bool Manual;
            /// <summary>
            /// Id of the base's "bottom" node, or null. Walks from the base skip it.
            /// </summary>
            public string Down;
            public Placed Closing;
            /// <summary>
            /// Decoupler that drops the interstage shell, or null when none was found between the
            /// stages.
            /// </summary>
            public Placed Separator;
            /// <summary>
            /// Parts the shell is sized to cover. Stays empty for bare bases.
            /// </summary>
            public List<Placed> Inside = new List<Placed>();
        }
    }
}
