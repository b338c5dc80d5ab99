/*
 * Gives the bridge's RPC layer its editor, craft and launch calls. These calls search parts, build
 * a craft from a spec and save it as a .craft file, open saved crafts in the VAB or SPH, report
 * stats and design warnings, and launch a craft onto a site with a chosen crew. Register must run
 * first, because it stores the BridgeHost that handlers use for notes and for starting coroutines.
 * Async handlers are coroutines that wait frames for scene changes, part start-up and the stock
 * delta-v simulation before they read the ship, then put a JObj or list into Call.Result.
 * Building, loading and inspecting a craft all end in CraftStats and DesignWarnings, which share
 * the mass, lift and wheel helpers lower down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using KSP.Localization;
using UnityEngine;

namespace AIBridge.Api
{
	/// <summary>Editor, catalog, crew and launch methods.</summary>
	public static class EditorApi
	{
		/// <summary>
		/// Set by Register and null until then. BuildCraft, LoadCraft and Launch use it for notes,
		/// and Launch also uses it to start the coroutine that begins the flight.
		/// </summary>
		static BridgeHost host;

		/// <summary>
		/// Binds one sync or async handler to each call name. The four calls that only search or
		/// report are marked AlwaysAllowed; build_craft, load_craft and launch, which change the
		/// editor or the game, are not.
		/// </summary>
		public static void Register(BridgeHost h)
		{
			host = h;

			// catalog and design
			Rpc.Sync("list_parts", "Search the parts catalog (the game's own parts and those of every mod installed). params: {category, search, mod: only parts from this mod (or 'stock', 'Making History', 'Breaking Ground'), limit, include_locked}. With nothing asked for it also says how many parts each mod has put in and which looks (themes) parts come in.", PartCatalog.List).AlwaysAllowed = true;
			Rpc.Sync("part_info", "Full details for parts. params: {names: [..]}", PartInfo).AlwaysAllowed = true;
			Rpc.Async("build_craft", "Assemble a craft from a part list, save it and open it in the editor, where the player sees it put together part by part. params: {name, parts:[...] (each may give variant: one of the part's looks), theme: a look for every part that has it (Dark, White, Orange...), stages, facility, show: false opens it whole at once, show_s: how long the putting together is shown for (default about 0.4 s a step, 14 s at most)}", BuildCraft);
			Rpc.Async("craft_info", "Stats for the craft currently in the editor: mass, cost, per-stage delta-v and TWR, parts. params: {parts: bool (the part list, default true), breakdown: bool (where the mass and the money are: the parts grouped by kind, heaviest first)}", CraftInfo).AlwaysAllowed = true;
			Rpc.Sync("list_crafts", "Saved craft files in this save plus the stock ones.", ListCrafts).AlwaysAllowed = true;
			Rpc.Async("load_craft", "Open a saved craft in the editor. params: {name}", LoadCraft);

			// launching
			Rpc.Async("launch", "Put a craft on the launch pad or runway and start the flight. params: {craft, site, crew, clear_site}", Launch);
		}

		/// <summary>
		/// Falls back to a single 'name' when 'names' is empty. Each name goes through
		/// PartCatalog.Find and then Describe, so the result keeps the order of the request.
		/// </summary>
		static object PartInfo(Args a)
		{
			var names = a.Strings("names");
			if (names.Count == 0 && a.Has("name")) names.Add(a.Str("name", null));
			if (names.Count == 0) throw new ApiException("Give 'names': a list of part names.");
			var arr = new List<object>();
			foreach (var n in names) arr.Add(PartCatalog.Describe(PartCatalog.Find(n), true));
			return arr;
		}

		/// <summary>
		/// The loading check comes first, so a call made while the game is still loading gets the
		/// "try again" message rather than "No game is loaded".
		/// </summary>
		static void RequireGame()
		{
			if (SceneWatch.Loading)
				throw new ApiException("The game is still loading; try again in a few seconds.");
			if (!HighLogic.LoadedSceneIsGame || HighLogic.CurrentGame == null)
				throw new ApiException("No game is loaded. Use load_save or new_save first.");
		}

		/// <summary>
		/// Builds saves/&lt;save folder&gt;/Ships/VAB/ or .../SPH/ with a trailing slash, so
		/// callers can append a file name directly. Any facility other than SPH maps to VAB.
		/// </summary>
		static string ShipsDir(EditorFacility facility)
		{
			return KSPUtil.ApplicationRootPath + "saves/" + HighLogic.SaveFolder + "/Ships/"
				+ (facility == EditorFacility.SPH ? "SPH" : "VAB") + "/";
		}

		/// <summary>
		/// The install-level Ships folder, which is shared by every save. Stock crafts come from
		/// here.
		/// </summary>
		static string StockDir(EditorFacility facility)
		{
			return KSPUtil.ApplicationRootPath + "Ships/" + (facility == EditorFacility.SPH ? "SPH" : "VAB") + "/";
		}

		/// <summary>
		/// Sanitizes the ship name for use as a file name, with '_' as the replacement character.
		/// FindCraft also tries this form, so a craft can be found by the same name it was saved
		/// under.
		/// </summary>
		static string FileNameFor(string shipName)
		{
			return KSPUtil.SanitizeString(shipName, '_', true);
		}

		/// <summary>
		/// Lists folders in this order: the save's VAB, stock VAB, the save's SPH, stock SPH.
		/// include_stock defaults to true.
		/// </summary>
		static object ListCrafts(Args a)
		{
			RequireGame();
			var list = new List<object>();
			foreach (var facility in new[] { EditorFacility.VAB, EditorFacility.SPH })
			{
				AddCrafts(list, ShipsDir(facility), facility, false);
				if (a.Bool("include_stock", true)) AddCrafts(list, StockDir(facility), facility, true);
			}
			return list;
		}

		/// <summary>
		/// A folder that does not exist adds nothing. Files are sorted case-insensitively by full
		/// path, and only entries from the stock folder carry stock: true.
		/// </summary>
		static void AddCrafts(List<object> list, string dir, EditorFacility facility, bool stock)
		{
			if (!Directory.Exists(dir)) return;
			var files = Directory.GetFiles(dir, "*.craft");
			Array.Sort(files, StringComparer.OrdinalIgnoreCase);
			foreach (var f in files)
			{
				var o = new JObj().Add("name", Path.GetFileNameWithoutExtension(f))
					.Add("facility", facility.ToString());
				if (stock) o.Add("stock", true);
				list.Add(o);
			}
		}

		/// <summary>
		/// Searches the save's VAB, then the save's SPH, then stock VAB, then stock SPH, and
		/// returns the first file whose name equals the request or its sanitized form, ignoring
		/// case. A saved craft therefore shadows a stock craft with the same name.
		/// </summary>
		static string FindCraft(string name, out EditorFacility facility)
		{
			var wanted = name.Trim();
			// Strips a trailing ".craft" (six characters), so "Probe.craft" and "Probe" find the
			// same file.
			if (wanted.EndsWith(".craft", StringComparison.OrdinalIgnoreCase))
				wanted = wanted.Substring(0, wanted.Length - 6);
			var safe = FileNameFor(wanted);
			foreach (bool stock in new[] { false, true })
			{
				foreach (var fac in new[] { EditorFacility.VAB, EditorFacility.SPH })
				{
					var dir = stock ? StockDir(fac) : ShipsDir(fac);
					if (!Directory.Exists(dir)) continue;
					foreach (var f in Directory.GetFiles(dir, "*.craft"))
					{
						var n = Path.GetFileNameWithoutExtension(f);
						if (n.Equals(wanted, StringComparison.OrdinalIgnoreCase)
							|| n.Equals(safe, StringComparison.OrdinalIgnoreCase))
						{
							facility = fac;
							return f;
						}
					}
				}
			}
			// Reached only when no folder held a match. The message names the request exactly as
			// it was given, untrimmed.
			throw new ApiException("No craft named '" + name + "'. Use list_crafts to see what exists.");
		}

		/// <summary>
		/// CraftBuilder turns the arguments into a ConfigNode, which is saved and then opened so
		/// the game creates the live parts. Variants, resources and fields are applied to those
		/// parts, unwanted legs are folded, and the ship is saved again under the same file name so
		/// the file holds the tweaks. Only after that come the optional build show, the wait for
		/// delta-v and the result.
		/// </summary>
		static IEnumerator BuildCraft(Call c)
		{
			RequireGame();
			var builder = new CraftBuilder();
			var node = builder.Build(c.Args);
			var fileName = FileNameFor(builder.Name);
			var dir = ShipsDir(builder.Facility);
			// Creates the Ships folder for a save that has none yet. This does nothing when the
			// folder already exists.
			Directory.CreateDirectory(dir);
			var path = dir + fileName + ".craft";
			node.Save(path);
			host.Note("built craft '" + builder.Name + "' (" + builder.Parts.Count + " parts)");

			var show = c.Args.Bool("show", true);
			// Called before the new craft is opened, ahead of any Hide that OpenInEditor may run
			// on it.
			BuildShow.Restore();
			// With show on, BuildShow.Hide runs as soon as the ship has parts, before the wait for
			// parts to start. Passing the builder's part count makes OpenInEditor throw if the
			// game loaded a different number of parts.
			yield return OpenInEditor(path, builder.Facility, builder.Parts.Count,
				show ? (Action<ShipConstruct>)BuildShow.Hide : null);
			// After OpenInEditor returns, the editor's ship is the craft that was just loaded, so
			// the builder's craft ids can be matched against its parts.
			var ship = EditorLogic.fetch.ship;
			ApplyTweaks(builder, ship, c.Args.Str("theme", null));
			yield return StowLegs(builder, ship);
			// Tells editor listeners that the ship changed after the tweaks and leg folding. Two
			// frames pass before it is renamed and saved.
			GameEvents.onEditorShipModified.Fire(ship);
			yield return null;
			yield return null;
			// Name and description are set on the live ship so that the SaveShip call below writes
			// them into the file together with the tweaks.
			ship.shipName = builder.Name;
			ship.shipDescription = builder.Description;
			EditorLogic.fetch.SetBackup();
			ShipConstruction.SaveShip(ship, fileName);

			if (show)
			{
				// pieces counts the builder's groups and sets the default length of the show
				// through UsualSeconds. show_s is clamped to 0.5–40 s, so 100 becomes 40 and 0.1
				// becomes 0.5.
				int pieces = 0;
				foreach (var kv in builder.Groups) pieces++;
				BuildShow.Hide(ship);
				yield return BuildShow.Play(builder, ship,
					Mathf.Clamp((float)c.Args.Num("show_s", BuildShow.UsualSeconds(pieces)), 0.5f, 40f));
			}
			// Waits for delta-v after the show, so the stats read a simulation that has had time
			// to settle.
			yield return WaitDeltaV(ship);
			var res = CraftStats(ship);
			res.Add("staging", builder.StagingReport());
			if (builder.Fairings.Count > 0) res.Add("fairings", builder.Fairings);
			res.Add("ids", IdMap(builder));
			// Joins the builder's own warnings, including those ApplyTweaks added, with the design
			// warnings computed from the finished ship.
			var warnings = new List<string>(builder.Warnings);
			warnings.AddRange(DesignWarnings(ship));
			if (warnings.Count > 0) res.Add("warnings", warnings);
			if (builder.Notes.Count > 0) res.Add("notes", builder.Notes);
			// The sanitized file name without its extension, which is the name the craft was saved
			// under.
			res.Add("saved_as", fileName);
			c.Result = res;
		}

		/// <summary>Switches to the right editor and loads the craft file there.</summary>
		static IEnumerator OpenInEditor(string path, EditorFacility facility, int expectedParts,
			Action<ShipConstruct> onLoaded = null)
		{
			// A scene switch is needed when the editor is not open or is the other facility. It
			// waits up to 6 s for a moment clear to save, saves, starts the editor with the vessel
			// and waits up to 150 s for the EDITOR scene. Otherwise the file is loaded in place
			// and two frames pass.
			if (HighLogic.LoadedScene != GameScenes.EDITOR || EditorDriver.editorFacility != facility)
			{
				// leaving the flight scene costs any unsaved progress, so save first
				yield return GameApi.WaitClearToSave(6f);
				GameApi.SaveBeforeLeaving();
				EditorDriver.StartAndLoadVessel(path, facility);
				yield return SceneWatch.WaitFor(GameScenes.EDITOR, 150f);
			}
			else
			{
				EditorLogic.LoadShipFromFile(path);
				yield return null;
				yield return null;
			}
			// Polls for up to 30 real seconds for a ship with at least one part and no loading in
			// progress. On timeout the error includes DialogApi.Summary.
			var deadline = Time.realtimeSinceStartup + 30;
			while (true)
			{
				var fetch = EditorLogic.fetch;
				if (fetch != null && fetch.ship != null && fetch.ship.parts.Count > 0 && !SceneWatch.Loading) break;
				if (Time.realtimeSinceStartup > deadline)
					throw new ApiException("KSP did not load the craft file. " + DialogApi.Summary());
				yield return null;
			}
			// onLoaded sees the ship as soon as it has parts, before they have started.
			if (onLoaded != null) onLoaded(EditorLogic.fetch.ship);
			// wait for every part to have started
			var wait = Time.realtimeSinceStartup + 10;
			while (Time.realtimeSinceStartup < wait)
			{
				bool ready = true;
				foreach (var p in EditorLogic.fetch.ship.parts)
					if (p == null || (!p.started && !p.editorStarted)) { ready = false; break; }
				if (ready) break;
				yield return null;
			}
			// Ten more frames pass before the part count is read.
			for (int i = 0; i < 10; i++) yield return null;
			var actual = EditorLogic.fetch.ship.parts.Count;
			// An expected count of 0 skips the check. LoadCraft passes 0 because it does not know
			// how many parts the file holds.
			if (expectedParts > 0 && actual != expectedParts)
			{
				throw new ApiException("KSP loaded " + actual + " parts but the craft file has " +
					expectedParts + ". " + DialogApi.Summary());
			}
		}

		/// <summary>Folds in the landing legs that came out deployed although the spec did not
		/// ask for them to be.</summary>
		static IEnumerator StowLegs(CraftBuilder builder, ShipConstruct ship)
		{
			// Parts whose spec asked for deployed: true are left alone. Any other leg whose
			// deployment state machine has started and is in the deployed state is toggled, and
			// the loop then waits up to 8 s for each toggled leg to reach retracted or be
			// destroyed. A timeout does not throw.
			var wanted = new HashSet<uint>();
			foreach (var p in builder.Parts)
				if (p.Spec.Bool("deployed", false)) wanted.Add(p.CraftId);
			var folding = new List<ModuleWheels.ModuleWheelDeployment>();
			foreach (var part in ship.parts)
			{
				if (wanted.Contains(part.craftID)) continue;
				var wheel = part.FindModuleImplementing<ModuleWheelBase>();
				var deploy = part.FindModuleImplementing<ModuleWheels.ModuleWheelDeployment>();
				if (wheel == null || deploy == null || wheel.wheelType != WheelType.LEG) continue;
				if (deploy.fsm == null || !deploy.fsm.Started) continue;
				if (deploy.fsm.CurrentState != deploy.st_deployed) continue;
				deploy.ActionToggle(KSPActionType.Activate);
				folding.Add(deploy);
			}
			var until = Time.realtimeSinceStartup + 8;
			while (folding.Count > 0 && Time.realtimeSinceStartup < until)
			{
				folding.RemoveAll(d => d == null || d.fsm.CurrentState == d.st_retracted);
				yield return null;
			}
		}

		/// <summary>Puts a part into the look the player knows it by. Parts that come in one
		/// look have nothing to choose; a part without one keeps the look it has.</summary>
		/// <returns>True if the look was there.</returns>
		static bool SetLook(Part part, string wanted, out string had)
		{
			// Labels are matched after removing spaces, underscores and hyphens, so "white-black"
			// and "White Black" both become "WhiteBlack" before a case-insensitive compare. Each
			// variant offers three labels: its name, its theme name and its localized display
			// name.
			had = null;
			var v = part.FindModuleImplementing<ModulePartVariants>();
			if (v == null || v.variantList == null || v.variantList.Count == 0) return false;
			var key = wanted.Replace(" ", "").Replace("_", "").Replace("-", "");
			PartVariant found = null;
			// Pass 0 needs an exact match and pass 1 accepts the key anywhere inside a label. For
			// example, "Orange" finds a look labelled "Orange White" in pass 1 only when no look
			// is exactly "Orange". The loop condition skips pass 1 once pass 0 has found one.
			for (int pass = 0; pass < 2 && found == null; pass++)
				foreach (var variant in v.variantList)
				{
					foreach (var label in new[] { variant.Name, variant.themeName,
						Localizer.Format(variant.DisplayName ?? "") })
					{
						if (string.IsNullOrEmpty(label)) continue;
						var l = label.Replace(" ", "").Replace("_", "").Replace("-", "");
						// an exact match first, so a part with a look called "White" and
						// another called "White Black" still answers to "White"
						if (pass == 0
							? l.Equals(key, StringComparison.OrdinalIgnoreCase)
							: l.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
						{
							found = variant;
							break;
						}
					}
					if (found != null) break;
				}
			// On failure, had lists the variant names. had stays null when the part has no variant
			// module at all, which is how ApplyTweaks tells "one look only" apart from "no such
			// look".
			if (found == null)
			{
				var names = new List<string>();
				foreach (var variant in v.variantList) names.Add(variant.Name);
				had = string.Join(", ", names.ToArray());
				return false;
			}
			// SetVariant is called only when the look found is not already the selected one.
			if (v.SelectedVariant != found) v.SetVariant(found.Name);
			return true;
		}

		/// <summary>Turns on whatever the spec asked for: the looks, the amount of fuel, and any
		/// module field ("fields": {"GearModule.preDeployed": true}).</summary>
		static void ApplyTweaks(CraftBuilder builder, ShipConstruct ship, string theme = null)
		{
			// Spec parts are matched to live parts by craft id, and a spec part with no live
			// counterpart is skipped without a warning. An explicit variant takes precedence over
			// the theme for that part.
			var byCraftId = new Dictionary<uint, Part>();
			foreach (var part in ship.parts) byCraftId[part.craftID] = part;
			int themed = 0, total = 0;
			var missing = new HashSet<string>();
			foreach (var p in builder.Parts)
			{
				Part ship_part;
				if (!byCraftId.TryGetValue(p.CraftId, out ship_part)) continue;
				var variant = p.Spec.Str("variant", null);
				if (!string.IsNullOrEmpty(variant))
				{
					string had;
					// missing.Add returns false for an Id seen before, so a bad variant is
					// reported once per Id rather than once per part carrying it.
					if (!SetLook(ship_part, variant, out had) && missing.Add(p.Id))
						builder.Warnings.Add("'" + p.Id + "' has no variant '" + variant + "'"
							+ (had != null ? " (it has: " + had + ")." : ": this part comes in one look only."));
				}
				else if (!string.IsNullOrEmpty(theme) && ship_part.FindModuleImplementing<ModulePartVariants>() != null)
				{
					// total counts parts that have variants and were offered the theme, and themed
					// counts those that had it. Parts with an explicit variant are in neither
					// count.
					total++;
					string had;
					if (SetLook(ship_part, theme, out had)) themed++;
				}

				var resources = p.Spec.Obj("resources");
				if (resources != null)
					foreach (var kv in resources.Map)
					{
						var res = ship_part.Resources.Get(kv.Key);
						if (res == null)
						{
							builder.Warnings.Add("'" + p.Id + "' has no resource '" + kv.Key + "'.");
							continue;
						}
						// Clamps to [0, maxAmount], and a missing number keeps the current amount.
						// With a maximum of 400, a request of 500 gives 400 and a request of -5
						// gives 0.
						res.amount = Math.Max(0, Math.Min(res.maxAmount, resources.Num(kv.Key, res.amount)));
					}

				var fields = p.Spec.Obj("fields");
				if (fields != null)
					foreach (var kv in fields.Map)
						if (!SetField(ship_part, kv.Key, kv.Value))
							builder.Warnings.Add("'" + p.Id + "' has no tweakable field '" + kv.Key + "'.");
			}
			// Reports the theme outcome: a warning when no part has variants, a warning when none
			// had this look, or a note such as "3 of the 5 parts".
			if (!string.IsNullOrEmpty(theme))
			{
				if (total == 0)
					builder.Warnings.Add("No part of this craft comes in more than one look, so the theme '"
						+ theme + "' changed nothing.");
				else if (themed == 0)
					builder.Warnings.Add("None of this craft's parts has a '" + theme
						+ "' look. list_parts (with nothing asked for) lists the themes there are.");
				else
					builder.Notes.Add("theme '" + theme + "': " + themed + " of the " + total
						+ " parts that come in more than one look have it");
			}
		}

		/// <summary>key is "Module.field" or just "field" (searches all modules)</summary>
		public static bool SetField(Part part, string key, object value)
		{
			// Splits at the first dot. A key starting with a dot has no module and is used whole
			// as the field name.
			string module = null, field = key;
			int dot = key.IndexOf('.');
			if (dot > 0) { module = key.Substring(0, dot); field = key.Substring(dot + 1); }
			// Booleans become "True" or "False" and other values use the invariant culture, so 0.5
			// is written as "0.5" whatever the machine's locale.
			var text = value is bool ? ((bool)value ? "True" : "False")
				: Convert.ToString(value, CultureInfo.InvariantCulture);
			bool any = false;
			// With a module name, the loop stops at the first module of that name whose field
			// accepted the text. Without one, every module that has the field is written. The
			// result is true if any write succeeded.
			foreach (var pm in part.Modules)
			{
				if (module != null && !pm.moduleName.Equals(module, StringComparison.OrdinalIgnoreCase)) continue;
				if (pm.Fields[field] == null) continue;
				if (!pm.Fields.ReadValue(field, text)) continue;
				any = true;
				if (module != null) break;
			}
			return any;
		}

		/// <summary>
		/// Maps each group key to the title of its first part, with " xN" added when the group has
		/// more than one part, for example "... x4".
		/// </summary>
		static JObj IdMap(CraftBuilder builder)
		{
			var o = new JObj();
			foreach (var kv in builder.Groups)
				o.Add(kv.Key, kv.Value[0].Info.title + (kv.Value.Count > 1 ? " x" + kv.Value.Count : ""));
			return o;
		}

		/// <summary>
		/// Marks the calculation dirty, waits 8 frames, then polls until the vacuum total has read
		/// the same non-NaN value for 25 frames in a row, or until 12 real seconds after the start.
		/// A not-ready reading counts as NaN and resets the run. A timeout does not throw;
		/// CraftStats then reports delta-v as unavailable if it is still not ready.
		/// </summary>
		static IEnumerator WaitDeltaV(ShipConstruct ship)
		{
			var dv = ship.vesselDeltaV;
			if (dv == null) yield break;
			dv.SetCalcsDirty(true, false);
			var deadline = Time.realtimeSinceStartup + 12;
			for (int i = 0; i < 8; i++) yield return null;
			double last = double.NaN;
			int steady = 0;
			while (Time.realtimeSinceStartup < deadline && steady < 25)
			{
				double v = dv.IsReady && !dv.SimulationRunning ? dv.TotalDeltaVVac : double.NaN;
				steady = !double.IsNaN(v) && v == last ? steady + 1 : 0;
				last = v;
				yield return null;
			}
		}

		/// <summary>
		/// Requires an open editor with parts. For each part, index is its position in ship.parts
		/// and "on" names the parent as name#index. stage appears only for parts with a staging
		/// icon, and breakdown is off unless asked for.
		/// </summary>
		static IEnumerator CraftInfo(Call c)
		{
			if (HighLogic.LoadedScene != GameScenes.EDITOR || EditorLogic.fetch == null)
				throw new ApiException("craft_info needs the VAB or SPH to be open (use goto vab, load_craft or build_craft).");
			var ship = EditorLogic.fetch.ship;
			if (ship == null || ship.parts.Count == 0) throw new ApiException("The editor is empty.");
			yield return WaitDeltaV(ship);
			var res = CraftStats(ship);
			if (c.Args.Bool("parts", true))
			{
				var parts = new List<object>();
				foreach (var p in ship.parts)
				{
					var o = new JObj().Add("part", p.partInfo.name).Add("title", p.partInfo.title);
					if (p.parent != null) o.Add("on", p.parent.partInfo.name + "#" + ship.parts.IndexOf(p.parent));
					o.Add("index", ship.parts.IndexOf(p));
					if (p.hasStagingIcon || p.stackIcon?.StageIcon != null) o.Add("stage", p.inverseStage);
					parts.Add(o);
				}
				res.Add("parts", parts);
			}
			if (c.Args.Bool("breakdown", false)) res.Add("breakdown", Breakdown(ship));
			var warnings = DesignWarnings(ship);
			if (warnings.Count > 0) res.Add("warnings", warnings);
			c.Result = res;
		}

		/// <summary>Where the mass and the money are on the craft, kind by kind, heaviest
		/// kind first. Parts of one kind add up, which is what says why something costs what
		/// it does.</summary>
		static List<object> Breakdown(ShipConstruct ship)
		{
			// Each row holds [count, dry mass, wet mass, cost]. A part's cost is its base cost
			// plus module costs, minus the value of unfilled resources. For example, a tank
			// holding 100 of 400 units at 0.8 per unit loses 240.
			var kinds = new Dictionary<string, float[]>();
			var titles = new Dictionary<string, string>();
			float mass = 0, cost = 0;
			foreach (var part in ship.parts)
			{
				var dry = part.mass;
				var wet = part.mass + part.GetResourceMass();
				var money = part.partInfo.cost + part.GetModuleCosts(part.partInfo.cost, ModifierStagingSituation.DEFAULT);
				foreach (PartResource r in part.Resources)
					money -= (float)((r.maxAmount - r.amount) * r.info.unitCost);
				float[] row;
				if (!kinds.TryGetValue(part.partInfo.name, out row))
				{
					kinds[part.partInfo.name] = row = new float[4];
					titles[part.partInfo.name] = part.partInfo.title;
				}
				row[0]++;
				row[1] += dry;
				row[2] += wet;
				row[3] += money;
				mass += wet;
				cost += money;
			}
			// Sorts by wet mass, heaviest first, and keeps at most 30 rows. Percentages are of the
			// whole craft, so with more than 30 kinds the rows add up to less than 100. A zero
			// total gives 0 percent.
			var order = new List<string>(kinds.Keys);
			order.Sort((x, y) => kinds[y][2].CompareTo(kinds[x][2]));
			var rows = new List<object>();
			foreach (var name in order)
			{
				var r = kinds[name];
				if (rows.Count >= 30) break;
				rows.Add(new JObj().Add("part", name).Add("title", titles[name])
					.Add("count", (int)r[0])
					.Add("mass_t", Math.Round(r[2], 3)).Add("dry_mass_t", Math.Round(r[1], 3))
					.Add("cost", Math.Round(r[3]))
					.Add("percent_of_mass", mass > 0 ? Math.Round(100d * r[2] / mass, 1) : 0)
					.Add("percent_of_cost", cost > 0 ? Math.Round(100d * r[3] / cost, 1) : 0));
			}
			return rows;
		}

		/// <summary>Stats for a craft: mass, cost, size, crew capacity, aircraft aerodynamics,
		/// delta-v per stage and a summary of its structure.</summary>
		public static JObj CraftStats(ShipConstruct ship)
		{
			// Wet mass is the return value of GetShipMass, and dry mass comes out through its out
			// parameter. Width is the larger of the x and z extents, and crew capacity is summed
			// over all parts.
			var res = new JObj();
			res.Add("name", ship.shipName);
			res.Add("part_count", ship.parts.Count);
			float dry, fuel, wet;
			wet = ship.GetShipMass(out dry, out fuel);
			res.Add("mass_t", Math.Round(wet, 3));
			res.Add("dry_mass_t", Math.Round(dry, 3));
			float cdry, cfuel;
			double cost = ship.GetShipCosts(out cdry, out cfuel);
			res.Add("cost", Math.Round(cost));
			var size = ShipConstruction.CalculateCraftSize(ship);
			res.Add("height_m", Math.Round(size.y, 1));
			res.Add("width_m", Math.Round(Mathf.Max(size.x, size.z), 1));
			int crew = 0;
			foreach (var p in ship.parts) crew += p.CrewCapacity;
			res.Add("crew_capacity", crew);

			// "aircraft" appears only when Aerodynamics returns a result, which needs the SPH and
			// enough wing.
			var aero = Aerodynamics(ship);
			if (aero != null) res.Add("aircraft", aero);

			// Delta-v figures appear only when the simulation is ready. Otherwise "delta_v" holds
			// an explanation instead of numbers.
			var dv = ship.vesselDeltaV;
			if (dv != null && dv.IsReady)
			{
				res.Add("total_dv_vac", Math.Round(dv.TotalDeltaVVac));
				res.Add("total_dv_asl", Math.Round(dv.TotalDeltaVASL));
				res.Add("stages", StageTable(dv));
			}
			else
			{
				res.Add("delta_v", "not available (stock delta-v calculation is still running or disabled)");
			}
			var structure = StructureApi.Brief(ship);
			if (structure != null) res.Add("structure", structure);
			return res;
		}

		/// <summary>Stock's own staging report of the current ship (what OperatingStageInfo holds).</summary>
		public static List<object> StageTable(VesselDeltaV dv)
		{
			// Copies the stage list and sorts it by stage number, highest first, which puts the
			// stage the game fires first at the top.
			var stages = new List<DeltaVStageInfo>(dv.OperatingStageInfo);
			stages.Sort((x, y) => y.stage.CompareTo(x.stage));
			var list = new List<object>();
			foreach (var s in stages)
			{
				var o = new JObj().Add("ksp_stage", s.stage);
				o.Add("dv_vac", Math.Round(s.deltaVinVac));
				o.Add("dv_asl", Math.Round(s.deltaVatASL));
				o.Add("twr_vac", Math.Round(s.TWRVac, 2));
				o.Add("twr_asl", Math.Round(s.TWRASL, 2));
				o.Add("thrust_vac_kn", Math.Round(s.thrustVac, 1));
				o.Add("isp_vac", Math.Round(s.ispVac));
				o.Add("burn_s", Math.Round(s.stageBurnTime, 1));
				o.Add("start_mass_t", Math.Round(s.startMass, 3));
				o.Add("end_mass_t", Math.Round(s.endMass, 3));
				list.Add(o);
			}
			return list;
		}

		/// <summary>
		/// One pass over the parts sets the control, parachute, crew, power and engine flags. The
		/// parachute warning is skipped when hasWheels is true, and that needs Aerodynamics to
		/// return a result, so only SPH craft with enough wing escape it.
		/// </summary>
		static List<string> DesignWarnings(ShipConstruct ship)
		{
			var w = new List<string>();
			bool control = false, chute = false, crew = false, power = false, engine = false;
			foreach (var part in ship.parts)
			{
				if (part.FindModuleImplementing<ModuleCommand>() != null) control = true;
				if (PartCatalog.IsParachute(part)) chute = true;
				if (part.CrewCapacity > 0) crew = true;
				if (PartCatalog.IsEngine(part)) engine = true;
				if (part.FindModuleImplementing<ModuleDeployableSolarPanel>() != null
					|| part.FindModuleImplementing<ModuleGenerator>() != null) power = true;
			}
			var aero = Aerodynamics(ship);
			var hasWheels = aero != null && HasWheels(ship);
			if (!control) w.Add("No command pod or probe core: the craft cannot be controlled.");
			if (crew && !chute && !hasWheels) w.Add("Crewed craft without a parachute: it cannot land safely on Kerbin.");
			if (!power && control && !crew) w.Add("Probe with no solar panels or generator: it will run out of electricity.");

			if (hasWheels)
			{
				// Positive means the centre of lift is behind the centre of mass. Below 0 warns of
				// a flip, below 0.05 warns that it is barely stable, and above 1.5 warns that it
				// is nose-heavy. For example, 0.3 produces no warning.
				var behind = Convert.ToDouble(aero["lift_behind_mass_centre_m"]);
				if (behind < 0) w.Add("The centre of lift is " + Math.Round(-behind, 2)
					+ " m AHEAD of the centre of mass: the aircraft will flip. Move the wings back or the weight forward.");
				else if (behind < 0.05) w.Add("The centre of lift is almost on the centre of mass: barely stable. Move the wings back a little.");
				else if (behind > 1.5) w.Add("The centre of lift is " + Math.Round(behind, 2)
					+ " m behind the centre of mass: very nose-heavy, it may not rotate for take-off. Move the wings forward.");
				// NaN when there are no main wheels. Wheels more than 1.8 m behind the centre of
				// mass, or any distance ahead of it, produce a warning.
				var gear = MainGearBehindMass(ship);
				if (!double.IsNaN(gear) && gear > 1.8) w.Add("The main wheels are " + Math.Round(gear, 1)
					+ " m behind the centre of mass: it will be hard to lift the nose. Put them just behind it.");
				else if (!double.IsNaN(gear) && gear < 0) w.Add("The main wheels are ahead of the centre of mass: the aircraft will sit on its tail.");
			}
			// a craft without wheels that has wings gets its lift checked from the editor instead
			if (!hasWheels)
			{
				// Any exception in the wing check is swallowed, so a failure there drops only that
				// one warning.
				try
				{
					bool wings = false;
					foreach (var p in ship.parts)
						if (p.FindModuleImplementing<ModuleLiftingSurface>() != null) { wings = true; break; }
					double lift, centre;
					if (wings && AirApi.EditorLift(ship, out lift, out centre))
					{
						var note = AirApi.Unsteady(lift, centre);
						if (note != null) w.Add(note);
					}
				}
				catch (Exception) { }
			}
			w.AddRange(LooksWarnings(ship, hasWheels));

			var dv = ship.vesselDeltaV;
			if (engine && dv != null && dv.IsReady)
			{
				// Lift-off is taken to be the highest-numbered stage with more than 1 m/s of
				// vacuum delta-v. anyDv also accepts sea-level delta-v. TWR is judged only in the
				// VAB: below 1 it cannot leave the pad, below 1.2 it is low, above 2.6 it is high,
				// and 1.5 passes.
				DeltaVStageInfo liftoff = null;
				foreach (var s in dv.OperatingStageInfo)
					if (s.deltaVinVac > 1 && (liftoff == null || s.stage > liftoff.stage)) liftoff = s;
				bool anyDv = false;
				foreach (var s in dv.OperatingStageInfo)
					if (s.deltaVatASL > 1 || s.deltaVinVac > 1) anyDv = true;
				if (liftoff == null && !anyDv)
					w.Add("No stage produces delta-v: check that engines have fuel and are in the staging list.");
				else if (liftoff != null && EditorDriver.editorFacility == EditorFacility.VAB)
				{
					// a plane taking off rolls on its wheels and never needs a TWR above one
					if (liftoff.TWRASL < 1) w.Add("Lift-off TWR at sea level is " + liftoff.TWRASL.ToString("0.00") + " (< 1): it will not leave the pad. Add thrust or remove mass.");
					else if (liftoff.TWRASL < 1.2) w.Add("Lift-off TWR at sea level is only " + liftoff.TWRASL.ToString("0.00") + "; 1.3 to 1.8 is typical.");
					else if (liftoff.TWRASL > 2.6) w.Add("Lift-off TWR at sea level is " + liftoff.TWRASL.ToString("0.00") + ", which is very high; expect drag losses unless the ascent is throttled.");
				}
			}
			return w;
		}

		/// <summary>
		/// Turns a node size into a diameter: 0 or less gives 0.625 m, sizes 1 to 4 come from the
		/// table, and larger sizes use 1.25 × size, so 6 gives "7.5 m".
		/// </summary>
		static string Across(int size)
		{
			if (size <= 0) return "0.625 m";
			switch (size)
			{
				case 1: return "1.25 m";
				case 2: return "2.5 m";
				case 3: return "3.75 m";
				case 4: return "5 m";
				default: return (1.25f * size).ToString("0.##") + " m";
			}
		}

		/// <summary>The parts inside procedural fairings. The fairing parts themselves are
		/// added to bases.</summary>
		static HashSet<Part> UnderFairings(ShipConstruct ship, HashSet<Part> bases)
		{
			// Covers each fairing with at least two cross-sections. Starting from the base's
			// attach nodes other than "bottom", it walks parents and children outward and marks
			// every part it reaches as hidden. fairingParts is the visited set, seeded with the
			// base and any interstage part, so those two are never marked hidden and the walk
			// cannot pass through them.
			var hidden = new HashSet<Part>();
			foreach (var part in ship.parts)
			{
				var fairing = part.FindModuleImplementing<ModuleProceduralFairing>();
				if (fairing == null || fairing.xSections == null || fairing.xSections.Count < 2) continue;
				bases.Add(part);
				// the interstage is not counted as hidden
				Part interstage = null;
				if (fairing.interstageCraftID != 0)
					foreach (var p in ship.parts)
						if (p.craftID == fairing.interstageCraftID) { interstage = p; break; }
				var fairingParts = new HashSet<Part> { part };
				if (interstage != null) fairingParts.Add(interstage);
				var frontier = new Queue<Part>();
				foreach (var node in part.attachNodes)
				{
					// The bottom node is skipped so the walk does not start from the part the base
					// sits on.
					if (node.id == "bottom") continue;
					if (node.attachedPart != null && fairingParts.Add(node.attachedPart))
						frontier.Enqueue(node.attachedPart);
				}
				while (frontier.Count > 0)
				{
					var p = frontier.Dequeue();
					hidden.Add(p);
					if (p.parent != null && fairingParts.Add(p.parent)) frontier.Enqueue(p.parent);
					foreach (var child in p.children)
						if (fairingParts.Add(child)) frontier.Enqueue(child);
				}
			}
			return hidden;
		}

		/// <summary>Warnings about how the craft looks, not how it performs: a step in width
		/// where one part joins another, a flat end left open on top, tanks painted more than
		/// one way and a squat rocket.</summary>
		static List<string> LooksWarnings(ShipConstruct ship, bool aircraft)
		{
			// The whole check runs inside a try. An exception is logged, and the issues collected
			// before it are still returned.
			var issues = new List<string>();
			try
			{
			// what a fairing hides does not show
			var fairingBases = new HashSet<Part>();
			var hidden = UnderFairings(ship, fairingBases);
			var steps = new List<string>();
			foreach (var part in ship.parts)
			{
				var up = part.parent;
				if (up == null) continue;
				// Skips a joint between two hidden parts, a hidden part on a fairing base, and a
				// fairing base whose parent is hidden.
				if (hidden.Contains(part) && (hidden.Contains(up) || fairingBases.Contains(up))) continue;
				if (hidden.Contains(up) && fairingBases.Contains(part)) continue;
				var toUp = part.FindAttachNodeByPart(up);
				var toThis = up.FindAttachNodeByPart(part);
				// Only stack-to-stack joints are compared, and a node size difference under 1 is
				// ignored. For example, a size-2 part on a size-1 node counts as a step.
				if (toUp == null || toThis == null || toUp.nodeType != AttachNode.NodeType.Stack
					|| toThis.nodeType != AttachNode.NodeType.Stack) continue;
				if (Math.Abs(toUp.size - toThis.size) < 1) continue;
				// an engine narrower than the part above it is the shape engines are
				if (PartCatalog.IsEngine(part) && toUp.size < toThis.size) continue;
				steps.Add(part.partInfo.title + " (" + Across(toUp.size) + " where it joins) on "
					+ up.partInfo.title + " (" + Across(toThis.size) + ")");
			}
			// Describes at most three steps and counts the rest: five steps give three
			// descriptions and "and 2 more".
			if (steps.Count > 0)
				issues.Add("Looks: a step in width where " + string.Join("; ", steps.GetRange(0, Math.Min(3, steps.Count)).ToArray())
					+ (steps.Count > 3 ? "; and " + (steps.Count - 3) + " more" : "")
					+ ". Put an adapter between them (search the parts for 'adapter'), or use parts of one width.");

			if (!aircraft)
			{
				// the flat end of a tank or booster nothing is fixed to, pointing up
				var bare = new Dictionary<string, int>();
				// Counts free stack nodes of size 1 or more whose world direction has a dot
				// product of at least 0.7 with up, which is within about 45 degrees of vertical.
				// Counts are kept per part title, and at most four titles are named.
				foreach (var part in ship.parts)
				{
					if (part.partInfo == null || hidden.Contains(part)) continue;
					// tanks, propulsion and structural parts, and solid rockets
					var exposed = part.partInfo.category == PartCategories.Propulsion
						|| part.partInfo.category == PartCategories.FuelTank
						|| part.partInfo.category == PartCategories.Structural
						|| (PartCatalog.IsEngine(part) && part.Resources.Contains("SolidFuel"));
					if (!exposed) continue;
					foreach (var node in part.attachNodes)
					{
						if (node.nodeType != AttachNode.NodeType.Stack || node.attachedPart != null) continue;
						if (node.size < 1 || Vector3.Dot(part.transform.TransformDirection(node.orientation), Vector3.up) < 0.7f) continue;
						int n;
						bare[part.partInfo.title] = bare.TryGetValue(part.partInfo.title, out n) ? n + 1 : 1;
					}
				}
				if (bare.Count > 0)
				{
					var names = new List<string>();
					foreach (var kv in bare) names.Add(kv.Key + (kv.Value > 1 ? " x " + kv.Value : ""));
					issues.Add("Looks: a flat end is left open to the air on top of "
						+ string.Join(", ", names.GetRange(0, Math.Min(4, names.Count)).ToArray())
						+ ". Put a nose cone on it (search the parts for 'nose cone'); boosters want one each. It is drag as well as looks.");
				}
			}

			// Visible fuel tanks are grouped by selected theme name, or by variant name when there
			// is no theme. More than one group gives a warning.
			var looks = new Dictionary<string, int>();
			foreach (var part in ship.parts)
			{
				if (part.partInfo == null || part.partInfo.category != PartCategories.FuelTank || hidden.Contains(part)) continue;
				var v = part.FindModuleImplementing<ModulePartVariants>();
				if (v == null || v.SelectedVariant == null) continue;
				var name = string.IsNullOrEmpty(v.SelectedVariant.themeName) ? v.SelectedVariant.Name : v.SelectedVariant.themeName;
				int n;
				looks[name] = looks.TryGetValue(name, out n) ? n + 1 : 1;
			}
			if (looks.Count > 1)
				issues.Add("Looks: the tanks are painted " + looks.Count + " different ways (" + string.Join(", ", new List<string>(looks.Keys).ToArray())
					+ "). Give the craft one look with theme, or the same variant on each.");

			// a rocket is several times as tall as it is wide
			if (!aircraft && EditorDriver.editorFacility == EditorFacility.VAB)
			{
				// Applies only to VAB rockets with more than 3 parts and more than 0.5 m across.
				// It warns when height divided by width is under 1.6; for example, 4 m tall and 3
				// m across gives 1.33.
				var s = ShipConstruction.CalculateCraftSize(ship);
				float across = Mathf.Max(s.x, s.z);
				if (across > 0.5f && s.y / across < 1.6f && ship.parts.Count > 3)
					issues.Add("Looks: the craft is squat, " + s.y.ToString("0.#") + " m tall and " + across.ToString("0.#")
						+ " m across. A rocket is usually four to twelve times as tall as it is wide.");
			}
			}
			catch (Exception ex)
			{
				BridgeHost.LogWarn("looks check failed: " + ex.Message);
			}
			return issues;
		}

		/// <summary>
		/// True if any wheel is not of the leg type, so landing legs alone do not count.
		/// </summary>
		static bool HasWheels(ShipConstruct ship)
		{
			foreach (var p in ship.parts)
			{
				var wheel = p.FindModuleImplementing<ModuleWheelBase>();
				if (wheel != null && wheel.wheelType != WheelType.LEG) return true;
			}
			return false;
		}

		/// <summary>Mass-weighted centre of the whole craft in world space (tank contents included).</summary>
		static Vector3 MassCentre(ShipConstruct ship, out float mass)
		{
			// Each part's centre of mass is its position plus the rotated CoMOffset, weighted by
			// dry mass plus resource mass. A craft with zero total mass gets the zero vector.
			var sum = Vector3.zero;
			mass = 0;
			foreach (var p in ship.parts)
			{
				var m = p.mass + p.GetResourceMass();
				sum += (p.transform.position + p.transform.rotation * p.CoMOffset) * m;
				mass += m;
			}
			return mass > 0 ? sum / mass : Vector3.zero;
		}

		/// <summary>For a craft in the SPH with enough wing: the sum of the wings' lift ratings,
		/// how far the lift-weighted centre of lift sits behind the centre of mass, and an
		/// estimate of the take-off speed.</summary>
		static JObj Aerodynamics(ShipConstruct ship)
		{
			// The root part's up vector is taken as the nose and its negated forward vector as the
			// airflow. Each lifting module with a positive coefficient adds coefficient × |cos|
			// between its lift axis and the airflow, and these ratings weight the parts' centres
			// of lift. The loop runs before the facility check, but anything outside the SPH or
			// with a total under 0.3 returns null.
			if (ship.parts.Count == 0) return null;
			var root = ship.parts[0].transform;
			var forward = root.up;
			var airflow = -root.forward;
			var liftPoint = Vector3.zero;
			double total = 0;
			FloatCurve curve = null;
			foreach (var part in ship.parts)
			{
				foreach (var pm in part.Modules)
				{
					var wing = pm as ModuleLiftingSurface;
					if (wing == null || wing.deflectionLiftCoeff <= 0) continue;
					var t = part.transform;
					var dir = wing.transformDir == ModuleLiftingSurface.TransformDir.Z ? t.forward
						: wing.transformDir == ModuleLiftingSurface.TransformDir.Y ? t.up : t.right;
					float lift = wing.deflectionLiftCoeff * Mathf.Abs(Vector3.Dot(dir, airflow));
					liftPoint += (t.position + t.rotation * part.CoLOffset) * lift;
					total += lift;
					// The lift curve is taken from the first lifting module found.
					if (curve == null) curve = wing.liftCurve;
				}
			}
			// too little wing, or not a craft from the spaceplane hangar
			if (total < 0.3 || EditorDriver.editorFacility != EditorFacility.SPH) return null;
			liftPoint /= (float)total;
			float mass;
			var centreOfMass = MassCentre(ship, out mass);
			var aero = new JObj();
			aero.Add("wing_lift_rating", Math.Round(total, 2));
			// Positive when the centre of lift is behind the centre of mass along the nose
			// direction.
			aero.Add("lift_behind_mass_centre_m", Math.Round(Vector3.Dot(centreOfMass - liftPoint, forward), 2));
			// the lift coefficient at 10 degrees of incidence
			double optimal = curve != null ? curve.Evaluate((float)Math.Sin(10 * Mathf.Deg2Rad)) : 0.34;
			// The estimate is sqrt(2 × mass × 9.81 / (LiftMultiplier × coefficient × total rating)
			// / 1.2). The coefficient falls back to 0.34 when there is no curve, and values of
			// 0.01 or less give no estimate.
			if (optimal > 0.01)
				aero.Add("takeoff_speed_estimate",
					Math.Round(Math.Sqrt(2 * (mass * 9.81) / (PhysicsGlobals.LiftMultiplier * optimal * total) / 1.2)));
			return aero;
		}

		/// <summary>Distance of the wheel nearest the centre of mass behind it, negative if ahead.</summary>
		static double MainGearBehindMass(ShipConstruct ship)
		{
			// Picks the non-leg wheel nearest the centre of mass along the root's up axis and
			// returns the centre of mass minus the wheel position along that axis. The result is
			// positive when the wheel is behind, and NaN when there are no wheels.
			var root = ship.parts[0].transform;
			float mass;
			var com = MassCentre(ship, out mass);
			double best = double.NaN;
			double nearest = double.MaxValue;
			foreach (var part in ship.parts)
			{
				var wheel = part.FindModuleImplementing<ModuleWheelBase>();
				if (wheel == null || wheel.wheelType == WheelType.LEG) continue;
				double along = Vector3.Dot(com - part.transform.position, root.up);
				if (Math.Abs(along) < nearest) { nearest = Math.Abs(along); best = along; }
			}
			return best;
		}

		/// <summary>
		/// Opens the craft in the facility whose folder held the file and passes 0 expected parts,
		/// so the part count is not checked.
		/// </summary>
		static IEnumerator LoadCraft(Call c)
		{
			RequireGame();
			EditorFacility facility;
			var path = FindCraft(c.Args.Require("name"), out facility);
			host.Note("opening craft '" + Path.GetFileNameWithoutExtension(path) + "'");
			yield return OpenInEditor(path, facility, 0);
			var ship = EditorLogic.fetch.ship;
			yield return WaitDeltaV(ship);
			var res = CraftStats(ship);
			var warnings = DesignWarnings(ship);
			if (warnings.Count > 0) res.Add("warnings", warnings);
			c.Result = res;
		}

		// --- launching --------------------------------------------------------------

		/// <summary>Runs the action one frame later.</summary>
		internal static IEnumerator AfterUpdates(Action then)
		{
			yield return null;
			then();
		}

		/// <summary>
		/// Takes the path from a named craft, or saves the ship open in the editor and uses that
		/// file. The checks on the file, installed parts and funds run before the game is saved or
		/// the site is cleared, so a failure there leaves the save untouched.
		/// </summary>
		static IEnumerator Launch(Call c)
		{
			RequireGame();
			string path;
			var flag = "";
			string site;
			VesselCrewManifest manifest;

			EditorFacility facility;
			var craft = c.Args.Str("craft", null);
			if (!string.IsNullOrEmpty(craft)) path = FindCraft(craft, out facility);
			else
			{
				if (HighLogic.LoadedScene != GameScenes.EDITOR || EditorLogic.fetch == null
					|| EditorLogic.fetch.ship == null || EditorLogic.fetch.ship.parts.Count == 0)
					throw new ApiException("Give 'craft' (a saved craft name), or open one in the editor first.");
				var ship = EditorLogic.fetch.ship;
				facility = EditorDriver.editorFacility;
				EditorLogic.fetch.SetBackup();
				path = ShipConstruction.SaveShip(ship, FileNameFor(string.IsNullOrEmpty(ship.shipName) ? "Untitled Space Craft" : ship.shipName));
			}
			if (!File.Exists(path)) throw new ApiException("Craft file not found: " + path);

			// The site defaults to Runway for the SPH and LaunchPad otherwise. "pad", "launchpad"
			// and "runway" are accepted in any case, and any other name passes through unchanged.
			site = c.Args.Str("site", null) ?? (facility == EditorFacility.SPH ? "Runway" : "LaunchPad");
			if (site.Equals("launchpad", StringComparison.OrdinalIgnoreCase) || site.Equals("pad", StringComparison.OrdinalIgnoreCase)) site = "LaunchPad";
			if (site.Equals("runway", StringComparison.OrdinalIgnoreCase)) site = "Runway";

			// validate before committing to a save
			var craftNode = ConfigNode.Load(path);
			if (craftNode == null) throw new ApiException("Could not read craft file " + path);
			var missing = "";
			if (!ShipConstruction.AllPartsFound(craftNode, ref missing))
				throw new ApiException("Craft uses parts that are not installed: " + missing);
			if (HighLogic.CurrentGame.Mode == Game.Modes.CAREER && Funding.Instance != null)
			{
				// Career only: sums GetPartCostsAndMass over the PART nodes, skipping names the
				// loader does not know, and throws when the total is more than the current funds.
				float cDry = 0, cFuel = 0, cWet = 0, cZero = 0;
				float cost = 0;
				foreach (var node in craftNode.GetNodes("PART"))
				{
					var pi = PartLoader.getPartInfoByName(KSPUtil.GetPartName(node.GetValue("part")));
					if (pi == null) continue;
					cost += ShipConstruction.GetPartCostsAndMass(node, pi, ref cDry, ref cFuel, ref cWet, ref cZero);
				}
				if (cost > Funding.Instance.Funds)
					throw new ApiException("Not enough funds: craft costs " + Math.Round(cost) + ", you have " + Math.Round(Funding.Instance.Funds) + ".");
			}

			// In flight, it waits for a clear moment and saves through GameApi. Anywhere else, it
			// overwrites the persistent save directly.
			if (HighLogic.LoadedScene == GameScenes.FLIGHT)
			{
				// launching from the active flight would leave that vessel behind unsaved
				yield return GameApi.WaitClearToSave(6f);
				GameApi.SaveBeforeLeaving();
			}
			else
			{
				GamePersistence.SaveGame("persistent", HighLogic.SaveFolder, SaveMode.OVERWRITE);
			}

			// pad occupancy
			var occupying = ShipConstruction.FindVesselsLandedAt(HighLogic.CurrentGame.flightState, site);
			if (occupying != null && occupying.Count > 0)
			{
				if (!c.Args.Bool("clear_site", true))
					throw new ApiException(site + " is occupied by '" + occupying[0].vesselName + "'. Pass clear_site=true to recover it first.");
				foreach (var v in occupying)
				{
					host.Note("recovered '" + v.vesselName + "' to clear the " + site);
					ShipConstruction.RecoverVesselFromFlight(v, HighLogic.CurrentGame.flightState, true);
				}
			}

			// crew
			string hired = null;
			string noCrewProblem = null;
			// "none" uses the craft's bare manifest, a list names the kerbals, and a number of 1
			// or more asks for that many, rounded (2.6 becomes 3). Anything else, including a
			// missing value, 0 or a non-string, falls through to the game's default crew.
			var crewArg = c.Args.Raw("crew");
			var crewString = crewArg as string;
			if (crewString != null && crewString.Equals("none", StringComparison.OrdinalIgnoreCase))
				manifest = VesselCrewManifest.FromConfigNode(craftNode); // no crew
			else
			{
				var crewList = crewArg as List<object>;
				if (crewList != null && crewList.Count > 0)
					manifest = ManifestFor(craftNode, crewList);
				else
				{
					object crewCount = crewArg is double && (double)crewArg >= 1 ? (double)crewArg : (object)null;
					if (crewCount != null)
						manifest = ManifestOf(craftNode, (int)Math.Round((double)crewCount), ref hired);
					else
					{
						// the game's default crew; if nobody is free and the craft needs
						// crew, a pilot is hired outside a career
						var roster = HighLogic.CurrentGame.CrewRoster;
						manifest = roster.DefaultCrewForVessel(craftNode, null, true, false);
						// When the default crew is empty, the craft has seats and NeedsCrew is
						// true, outside a career a pilot is hired and the default is worked out
						// again. In a career the craft launches as it is, with noCrewProblem
						// recorded for the result.
						if (Aboard(manifest) == 0 && manifest.GetCrewableParts().Count > 0 && NeedsCrew(craftNode))
						{
							if (HighLogic.CurrentGame.Mode != Game.Modes.CAREER)
							{
								var pilot = roster.GetNewKerbal(ProtoCrewMember.KerbalType.Crew);
								KerbalRoster.SetExperienceTrait(pilot, KerbalRoster.pilotTrait);
								pilot.rosterStatus = ProtoCrewMember.RosterStatus.Available;
								hired = pilot.name;
								host.Note("hired " + hired + " because no kerbal was free");
								manifest = roster.DefaultCrewForVessel(craftNode, null, true, false);
							}
							else
								noCrewProblem = "No kerbal is available, so the craft launched without crew and has no probe core: it cannot be controlled. Hire crew in the Astronaut Complex or add a probe core.";
						}
					}
				}
			}

			// The vessel name comes from the craft's "ship" value, or from the file name when that
			// value is absent. It is localized only for the note.
			var vesselName = craftNode.GetValue("ship") ?? Path.GetFileNameWithoutExtension(path);
			host.Note("launching '" + Localizer.Format(vesselName) + "' from " + site);
			flag = HighLogic.CurrentGame.flagURL;
			// launch one frame later
			string failed = null;
			bool started = false;
			// The launch runs in another coroutine one frame later. An exception there cannot
			// reach this coroutine, so it is captured in failed and rethrown here once started is
			// set.
			host.StartCoroutine(AfterUpdates(delegate
			{
				// An empty flag URL falls back to a fixed default flag path.
				try { FlightDriver.StartWithNewLaunch(path, string.IsNullOrEmpty(flag) ? "Squad/Flags/default" : flag, site, manifest); }
				catch (Exception ex) { failed = ex.Message; }
				started = true;
			}));
			while (!started) yield return null;
			if (failed != null) throw new ApiException("The launch did not start: " + failed);
			yield return SceneWatch.WaitFor(GameScenes.FLIGHT, 180f);

			// wait for the vessel to be unpacked
			var until = Time.realtimeSinceStartup + 20;
			while (FlightGlobals.ActiveVessel != null && FlightGlobals.ActiveVessel.packed
				&& Time.realtimeSinceStartup < until)
				yield return null;

			yield return FlightApi.Settle(4);
			var launched = FlightApi.VesselSummary(FlightGlobals.ActiveVessel, false);
			// noCrewProblem takes precedence over the generic uncontrollable warning, so at most
			// one warning is added.
			if (hired != null) launched.Add("hired", hired + " (too few kerbals were free)");
			if (noCrewProblem != null) launched.Add("warning", noCrewProblem);
			else if (FlightGlobals.ActiveVessel != null && !FlightGlobals.ActiveVessel.IsControllable)
				launched.Add("warning", "This vessel cannot be controlled as launched: it has no crew in a command pod and no working probe core.");
			c.Result = launched;
		}

		/// <summary>How many seats in the manifest are filled.</summary>
		static int Aboard(VesselCrewManifest manifest)
		{
			// Counts seats holding a non-empty name across all crewable parts.
			int n = 0;
			foreach (var part in manifest.GetCrewableParts())
				foreach (var name in part.partCrew)
					if (!string.IsNullOrEmpty(name)) n++;
			return n;
		}

		/// <summary>Whether the craft has command parts and all of them need crew.</summary>
		static bool NeedsCrew(ConfigNode craftNode)
		{
			// Any command part with a minimum crew of 0 returns false at once, and unknown parts
			// are skipped. A craft with no command parts also returns false.
			bool crewed = false;
			foreach (var node in craftNode.GetNodes("PART"))
			{
				var pi = PartLoader.getPartInfoByName(KSPUtil.GetPartName(node.GetValue("part")));
				if (pi == null || pi.partPrefab == null) continue;
				var command = pi.partPrefab.FindModuleImplementing<ModuleCommand>();
				if (command == null) continue;
				// a command part that needs no crew flies the craft on its own
				if (command.minimumCrew == 0) return false;
				crewed = true;
			}
			return crewed;
		}

		/// <summary>Exactly these kerbals, seats assigned in the craft's own order.</summary>
		static VesselCrewManifest ManifestFor(ConfigNode craftNode, List<object> names)
		{
			// Each name matches a roster entry exactly or as the start of the name followed by a
			// space, ignoring case, so "A" matches "A B". The first match in roster order is
			// taken, and an unknown or unavailable kerbal throws.
			var manifest = VesselCrewManifest.FromConfigNode(craftNode);
			var roster = HighLogic.CurrentGame.CrewRoster;
			var seated = new Queue<ProtoCrewMember>();
			foreach (var o in names)
			{
				var wanted = Convert.ToString(o);
				ProtoCrewMember found = null;
				foreach (var k in roster.Crew)
					if (k.name.Equals(wanted, StringComparison.OrdinalIgnoreCase)
						|| k.name.StartsWith(wanted + " ", StringComparison.OrdinalIgnoreCase)) { found = k; break; }
				if (found == null) throw new ApiException("No kerbal named '" + wanted + "' in the roster.");
				if (found.rosterStatus != ProtoCrewMember.RosterStatus.Available)
					throw new ApiException(found.name + " is not available (" + found.rosterStatus + ").");
				seated.Enqueue(found);
			}
			// Fills only empty seats, part by part in the craft's order. Names left over after
			// every seat is tried cause a throw.
			foreach (var part in manifest.GetCrewableParts())
			{
				for (int i = 0; i < part.partCrew.Length && seated.Count > 0; i++)
					if (string.IsNullOrEmpty(part.partCrew[i])) part.AddCrewToSeat(seated.Dequeue(), i);
				if (seated.Count == 0) break;
			}
			if (seated.Count > 0) throw new ApiException("The craft does not have enough seats for that crew.");
			return manifest;
		}

		/// <summary>The first free kerbals; outside a career, new ones are hired when too few
		/// are free and their names go into hired.</summary>
		static VesselCrewManifest ManifestOf(ConfigNode craftNode, int count, ref string hired)
		{
			// Throws when the request exceeds the seat count, then takes the first available
			// kerbals in roster order. If there are too few, a career throws; otherwise new
			// kerbals are added as available, without the pilot trait the default path gives. For
			// example, asking for 3 with 1 free in sandbox hires 2, and hired lists both names.
			var manifest = VesselCrewManifest.FromConfigNode(craftNode);
			int seats = 0;
			foreach (var part in manifest.GetCrewableParts()) seats += part.partCrew.Length;
			if (count > seats) throw new ApiException("The craft has " + seats + " seats, not " + count + ".");
			var roster = HighLogic.CurrentGame.CrewRoster;
			var take = new Queue<ProtoCrewMember>();
			foreach (var k in roster.Crew)
				if (k.rosterStatus == ProtoCrewMember.RosterStatus.Available && take.Count < count) take.Enqueue(k);
			var hiredNames = new List<string>();
			// in a career the player hires; elsewhere new kerbals are added
			while (take.Count < count)
			{
				if (HighLogic.CurrentGame.Mode == Game.Modes.CAREER)
					throw new ApiException("Only " + take.Count + " kerbals are free. Hire more in the Astronaut Complex, or ask for fewer.");
				var fresh = roster.GetNewKerbal(ProtoCrewMember.KerbalType.Crew);
				fresh.rosterStatus = ProtoCrewMember.RosterStatus.Available;
				hiredNames.Add(fresh.name);
				take.Enqueue(fresh);
			}
			foreach (var part in manifest.GetCrewableParts())
			{
				for (int i = 0; i < part.partCrew.Length && take.Count > 0; i++)
					if (string.IsNullOrEmpty(part.partCrew[i])) part.AddCrewToSeat(take.Dequeue(), i);
			}
			if (hiredNames.Count > 0) hired = string.Join(", ", hiredNames.ToArray());
			return manifest;
		}
	}
}
