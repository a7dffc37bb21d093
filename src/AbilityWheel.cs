/*
 * Shows a radial menu of abilities or sabotages while a local boss or pact member holds the wheel
 * key during a level. Releasing the key runs the chosen entry. Update reads input, rebuilds the
 * entry list for the current page and turns mouse movement into a selection through aim and
 * selected. LateUpdate builds the UI on first use, rebuilds the pieces when the page or entry
 * count changes, and drives the open and close animation through Animate and MoveSounds. The Pull
 * in entry switches to a picking mode that lists players and acts on a left click instead of on
 * key release. Icons are painted in code as alpha masks and cached per icon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace SelteRel
{
	/// <summary>
	/// Rad für die Fähigkeiten. Aussehen und Auswahl wie beim Mimik-Rad des Spiels;
	/// die Fähigkeiten bleiben unsere. Man fährt mit der Maus zum Stück, lässt die
	/// Taste los und das Gewählte wird ausgeführt.
	/// </summary>
	internal class AbilityWheel : MonoBehaviour
	{
		/// <summary>
		/// Inner and Outer bound each pie piece, and Outer * 2 is also the side of the wheel's
		/// square rect; Radius is used only for the chord that sizes icons and labels in Rebuild.
		/// </summary>
		private const float Radius = 126f;
		private const float Inner = 88f;
		private const float Outer = 164f;
		private const float CursorSize = 10f;
		/// <summary>
		/// ItemTime is how long one piece takes to grow in, ItemDelay is the stagger between mirror
		/// pairs, and CloseSpeed is how much faster anim runs back while closing.
		/// </summary>
		private const float ItemTime = 0.5f;
		private const float ItemDelay = 0.1f;
		private const float CloseSpeed = 1.5f;
		/// <summary>Wie weit der Zeiger höchstens fährt.</summary>
		private const float Reach = 120f;
		/// <summary>Unterhalb davon ist nichts gewählt.</summary>
		private static float Dead => Reach * Mathf.Max(0f, Inner - CursorSize) / Travel;
		/// <summary>
		/// Travel converts aim, capped at Reach, into cursor pixels. With these constants Travel =
		/// 164 - 10 = 154 and Dead = 120 * 78 / 154 ≈ 60.8. Once scaled by Travel / Reach, aim at
		/// Dead puts the cursor at 78 = Inner - CursorSize, so a selection starts when the cursor's
		/// edge reaches the ring.
		/// </summary>
		private static float Travel => Mathf.Max(1f, Outer - CursorSize);
		/// <summary>
		/// While set, LateUpdate animates the wheel in; after it clears, the wheel animates out and
		/// then hides.
		/// </summary>
		private bool open;

		/// <summary>
		/// Set in Awake so the static StartPicking, which an entry's run delegate calls, can reach
		/// the component.
		/// </summary>
		private static AbilityWheel instance;
		/// <summary>Solange das Rad den Zeiger braucht, greift die Hand nicht.</summary>
		private static float pointerBusyUntil = 0f;
		/// <summary>
		/// Stays true for 0.25 s after the last HoldPointer call; picking mode calls HoldPointer
		/// every frame, so this stays true until picking ends.
		/// </summary>
		internal static bool PointerBusy => Time.unscaledTime < pointerBusyUntil;
		internal static void HoldPointer()
		{
			// Each call pushes the window 0.25 s past now, and the same span goes to PhysGrabber's
			// grab override.
			pointerBusyUntil = Time.unscaledTime + 0.25f;
			if (PhysGrabber.instance != null) PhysGrabber.instance.OverrideGrabDisable(0.25f);
		}

		/// <summary>
		/// 0 selects Abilities and 1 selects Sabotages; 1 - page flips between them.
		/// </summary>
		private int page = 0;
		/// <summary>
		/// While set, Update hands the whole frame to TickPicking, and entries holds players
		/// instead of abilities.
		/// </summary>
		private bool picking;
		/// <summary>
		/// Lets TickPicking tell the key press that opened picking apart from a new press meant to
		/// cancel it.
		/// </summary>
		private bool keyReleased;

		/// <summary>
		/// The last component to wake becomes the one StartPicking uses.
		/// </summary>
		private void Awake() => instance = this;
		/// <summary>
		/// True only during a level, and only for the local boss or a pacted player.
		/// </summary>
		private static bool Member => SemiFunc.RunIsLevel() && (BossState.Instance.LocalIsBoss || BossState.Instance.LocalIsPacted);

		/// <summary>
		/// False while chat is not inactive or while MenuManager's currentMenuPage, read through
		/// Acc.Get with a null default, holds a page.
		/// </summary>
		private static bool Free()
		{
			if (ChatManager.instance != null && !ChatManager.instance.StateIsInactive()) return false;
			return MenuManager.instance == null || Acc.Get<UnityEngine.Object>(MenuManager.instance, "currentMenuPage", null) == null;
		}

		/// <summary>Die gewählte Taste, ersatzweise Z.</summary>
		private static bool KeyHeld()
		{
			// With no keyboard nothing counts as held. A configured key the current layout can't
			// find falls back to Z.
			var kb = Keyboard.current;
			if (kb == null) return false;
			return (kb.FindKeyOnCurrentKeyboardLayout(Plugin.WheelKey.Value) ?? kb.zKey).isPressed;
		}

		private void Update()
		{
			// Leaving the level, opening chat or a menu all make down false just like letting go
			// of the key, so any of them closes the wheel.
			bool down = Member && Free() && KeyHeld();

			var mouse = Mouse.current;
			// Picking mode returns here, so the release handling and page switching below do not
			// run while it is active.
			if (picking) { TickPicking(mouse, down); return; }
			// Wer das Rad öffnet, hört mit dem Aufstellen des Altars auf.
			if (down && OutOfBodyController.Placing) OutOfBodyController.StopPlacing();
			// Each opening starts with the aim centred and nothing selected, which the wheel shows
			// as cancel.
			if (down && !open) { open = true; aim = Vector2.zero; selected = -1; }
			if (!open) return;

			if (!down)
			{
				// On release, entries and selected are still those from the last held frame,
				// because nothing is rebuilt on this path.
				open = false;
				// Member and Free are checked again, so a close caused by chat, a menu or leaving
				// the level runs nothing.
				if (Member && Free() && selected >= 0 && selected < entries.Count)
				{
					// Ein Stück, das man nicht nehmen kann, hebt nichts auf: der Ton
					// verrät, ob es losgeht.
					if (entries[selected].ready) { entries[selected].run(); Click(MenuManager.MenuClickEffectType.UIback); }
					else Click(MenuManager.MenuClickEffectType.UIdeny);
				}
				return;
			}

			HoldView();

			// With no mouse, the wheel stays open but neither the page, the entries nor the aim
			// change.
			if (mouse == null) return;
			// Das Mausrad wechselt die Seite.
			if (Mathf.Abs(mouse.scroll.ReadValue().y) > 0.01f)
			{
				// Scrolling either way flips the page, and it flips again on every frame the
				// scroll is above 0.01. Resetting aim keeps the old direction from selecting a
				// piece on the new page.
				page = 1 - page; aim = Vector2.zero;
			}
			// Entries are rebuilt every frame so ready flags, waits and labels stay current.
			// LateUpdate only rebuilds pieces when the page or count changes, while Animate
			// rewrites names and colours each frame.
			entries = page == 0 ? Abilities() : Sabotages();
			Select(mouse);
		}

		private void Select(Mouse mouse)
		{
			// The mouse delta builds up in aim like a virtual stick capped at Reach, so the
			// selection does not depend on where the system cursor is.
			aim = Vector2.ClampMagnitude(aim + mouse.delta.ReadValue(), Reach);
			selected = -1;
			// Inside the dead zone, or with no entries, selected stays -1, which means cancel.
			if (aim.magnitude > Dead && entries.Count > 0)
			{
				// Atan2(x, y) measures clockwise from straight up, so up is 0°, right is 90°, and
				// Repeat maps the result into 0..360.
				float a = Mathf.Repeat(Mathf.Atan2(aim.x, aim.y) * Mathf.Rad2Deg, 360f);
				float step = 360f / entries.Count;
				// Adding half a step centres each piece on i * step. Example with 4 entries: step
				// is 90°, and aiming right gives a = 90, (90 + 45) / 90 = 1.5, so entry 1. Aiming
				// at 350° gives Repeat(395) = 35, so entry 0. The final % keeps a result of
				// exactly 360 inside range.
				selected = Mathf.FloorToInt(Mathf.Repeat(a + step / 2f, 360f) / step) % entries.Count;
			}
		}

		/// <summary>Rad mit den Spielern, die man hereinziehen kann.</summary>
		private static void StartPicking()
		{
			// With no component awake, the Pull in entry does nothing.
			var wheel = instance;
			if (wheel == null) return;
			// The closing Update frame that ran this entry has already cleared open, so setting it
			// again reopens the wheel directly in picking mode.
			wheel.picking = true;
			wheel.open = true;
			// Sonst ist das Rad schon gleich wieder weg: die Taste, die es geöffnet hat,
			// ist immer noch gedrückt.
			wheel.keyReleased = false;
			wheel.aim = Vector2.zero;
			wheel.selected = -1;
			// Entries are replaced at once; the picking key in LateUpdate, 100000 plus the count,
			// forces a fresh set of pieces.
			wheel.entries = Names();
			HoldPointer();
		}

		/// <summary>
		/// Runs every frame picking is active. The wheel stays open only while every check below
		/// passes; a right click, leaving the own room, losing the mouse, chat, a menu or a fresh
		/// key press all fall through to the close at the end.
		/// </summary>
		private void TickPicking(Mouse mouse, bool keyHeld)
		{
			// Erst wenn die Taste einmal losgelassen wurde, bricht ein neuer Druck ab.
			if (!keyHeld) keyReleased = true;
			// keyHeld && keyReleased is true only for a press that follows a release, which
			// cancels picking.
			if (Member && Free() && OutOfBodyController.InOwnRoom
				&& mouse != null && !mouse.rightButton.wasPressedThisFrame && !(keyHeld && keyReleased))
			{
				HoldPointer();
				HoldView();
				entries = Names();
				Select(mouse);
				// A click in the dead zone, or no click, keeps picking open for the next frame.
				if (!mouse.leftButton.wasPressedThisFrame || selected < 0) return;
				// The chosen player is pulled in, and control falls through to the close below.
				entries[selected].run();
				Click(MenuManager.MenuClickEffectType.UIback);
			}
			picking = false; open = false;
		}

		/// <summary>
		/// Lists one entry per player that CanPull accepts, named by playerName through Acc.Get
		/// with "?" as the fallback.
		/// </summary>
		private static List<Entry> Names()
		{
			var list = new List<Entry>();
			foreach (var p in SemiFunc.PlayerGetList())
				if (OutOfBodyController.CanPull(p))
				{
					// Each closure captures its own copy of the player it pulls in.
					var target = p;
					list.Add(new Entry { name = Acc.Get<string>(target, "playerName", "?"), icon = Icon.Pull,
						run = () => OutOfBodyController.Instance.PullIn(target) });
				}
			return list;
		}

		/// <summary>
		/// A boss gets the link abilities, pact powers and Pull in that it owns. Anyone else gets
		/// only Block, if owned. Both also get the room entry and the entries for their own room.
		/// </summary>
		private static List<Entry> Abilities()
		{
			var list = new List<Entry>();
			var state = BossState.Instance;
			var shop = BossShop.Instance;

			if (state.LocalIsBoss)
			{
				// running covers either link mode, and empty means no mode is running and the link
				// has no charge left.
				bool running = state.Listening || state.Watching;
				bool empty = !running && ListenController.LinkEmpty;
				// The info text is chosen in order: jammed, then charging with LinkWait rounded up
				// (2.3 gives "3 s"), then seconds left rounded down while running or recharging,
				// else nothing.
				string jam = shop.LinkBlocked ? L.T("gestört", "jammed")
					: empty ? L.T("lädt ", "charging ") + Mathf.CeilToInt(ListenController.LinkWait) + " s"
					: running || ListenController.LinkRecharge > 0f ? L.T("noch ", "") + Mathf.FloorToInt(ListenController.LinkSecondsLeft) + L.T(" s", " s left") : "";
				// Stopping is always ready while listening. Starting needs a link that is neither
				// blocked nor empty. The non-short-circuit | gives the same result as || here.
				if (shop.Has(Ability.Listen)) list.Add(new Entry { name = state.Listening ? L.T("Zuhören beenden", "Stop listening") : L.T("Zuhören", "Listen"), icon = Icon.Ear, active = state.Listening,
					ready = state.Listening || !(shop.LinkBlocked | empty), info = jam, run = ListenController.ToggleListen });
				if (shop.Has(Ability.Watch)) list.Add(new Entry { name = state.Watching ? L.T("Zuschauen beenden", "Stop watching") : L.T("Zuschauen", "Watch"), icon = Icon.Eye, active = state.Watching,
					ready = state.Watching || !(shop.LinkBlocked | empty), info = jam, run = ListenController.ToggleWatch });
				if (shop.Has(Ability.Swap))
				{
					// Swap is ready once SwapWait reaches zero or below; until then its info shows
					// the seconds left.
					int wait = PactPowers.Instance.SwapWait;
					list.Add(new Entry { name = L.T("Plätze tauschen", "Swap places"), icon = Icon.Swap, ready = wait <= 0,
						info = wait > 0 ? wait + " s" : "", run = () => PactPowers.Instance.Use(Ability.Swap) });
				}
				if (shop.Has(Ability.Curse))
				{
					// The curse can be used once per level; once used it stays shown but is not
					// ready.
					bool used = PactPowers.Instance.CurseUsed;
					list.Add(new Entry { name = L.T("Todesfluch", "Death curse"), icon = Icon.Skull, ready = !used,
						info = used ? L.T("verbraucht", "used up") : L.T("1x je Level", "1x per level"), run = () => PactPowers.Instance.Use(Ability.Curse) });
				}
				if (shop.Has(Ability.Fetch))
				{
					// A negative BossGuest counts as nobody in the room, which matches the info
					// text; otherwise fetching is not ready.
					list.Add(new Entry { name = L.T("Pakt holen", "Fetch pact"), icon = Icon.Fetch,
						ready = OutOfBodyController.BossGuest < 0,
						info = OutOfBodyController.BossGuest < 0 ? "" : L.T("schon jemand da", "someone is already here"),
						run = () => PactPowers.Instance.Use(Ability.Fetch) });
				}
				// Pull in does not act by itself: its run delegate is StartPicking, which reopens
				// the wheel as a player list.
				if (OutOfBodyController.DragOffered)
				{
					bool inRoom = OutOfBodyController.InOwnRoom;
					bool taken = OutOfBodyController.BossGuest >= 0;
					int wait = OutOfBodyController.DragWait;
					list.Add(new Entry { name = L.T("Reinziehen", "Pull in"), icon = Icon.Pull,
						ready = inRoom && !taken && wait <= 0,
						info = !inRoom ? L.T("nur im Boss-Raum", "only in the boss room")
							: taken ? L.T("schon jemand da", "someone is already here")
							: wait > 0 ? wait + " s" : "", run = StartPicking });
				}
			}
			else if (shop.Has(Ability.Block))
			{
				// Only a non-boss member reaches here, and only when Block is owned.
				bool used = shop.BlockUsed;
				list.Add(new Entry { name = L.T("Lauscher abschalten", "Cut the eavesdropper"), icon = Icon.Block, ready = !used,
					info = used ? L.T("verbraucht", "used up") : L.T("1x je Level", "1x per level"), run = shop.UseBlock });
			}

			// The room entry is shown only while OutOfBodyController is not Active. It keeps the
			// default ready of true.
			if (!OutOfBodyController.Active)
				list.Add(new Entry { name = L.T("Boss-Raum", "Boss room"), icon = Icon.Room, run = OutOfBodyController.RequestRoom });

			// Im eigenen Boss-Raum: Tür abschließen, Altar aufstellen.
			if (OutOfBodyController.InOwnRoom)
			{
				// One toggle entry whose label follows the door state; while locked it is marked
				// active and gets the yellow rim.
				list.Add(new Entry { name = OutOfBodyController.BossDoorLocked ? L.T("Tür öffnen", "Unlock door") : L.T("Tür abschließen", "Lock door"), icon = Icon.Lock,
					active = OutOfBodyController.BossDoorLocked, run = OutOfBodyController.RequestDoor });
				// Place and Move both start placing; Remove appears only once an altar exists.
				list.Add(new Entry { name = OutOfBodyController.AltarPlaced ? L.T("Altar versetzen", "Move altar") : L.T("Altar aufstellen", "Place altar"), icon = Icon.Altar,
					run = OutOfBodyController.StartPlacing });
				if (OutOfBodyController.AltarPlaced)
					list.Add(new Entry { name = L.T("Altar entfernen", "Remove altar"), icon = Icon.Block,
						run = OutOfBodyController.RemoveAltar });
			}

			return list;
		}

		private static List<Entry> Sabotages()
		{
			var list = new List<Entry>();
			var shop = BossShop.Instance;
			// The loop copies k into kind because a for variable is shared across iterations.
			// Without the copy, every closure would see the final value, SaboCount.
			for (int k = 0; k < BossShop.SaboCount; k++)
			{
				int kind = k;
				int n = shop.Charges(k);
				// Kinds with no charges are left out. Index 0 gets the Lure icon, index 1 gets
				// Doors, and any later index gets Voice, which is drawn by Shape's default case.
				if (n > 0) list.Add(new Entry { name = BossShop.Title((Sabo)k), info = "x" + n,
					icon = k == 0 ? Icon.Lure : k == 1 ? Icon.Doors : Icon.Voice, active = shop.Loaded == k,
					run = () => shop.Load(kind) });
			}
			return list;
		}

		// ==================== Anzeige ====================

		/// <summary>Das Gelb des Spiels, ersatzweise Orange.</summary>
		private static Color Yellow => AssetManager.instance != null ? Acc.Get<Color>(AssetManager.instance, "colorYellow", new Color(1f, 0.55f, 0f)) : new Color(1f, 0.55f, 0f);

		/// <summary>
		/// The default pitch of -1 is passed through to MenuEffectClick as is; nothing plays
		/// without a MenuManager.
		/// </summary>
		private static void Click(MenuManager.MenuClickEffectType type, float pitch = -1f)
		{
			if (MenuManager.instance != null) MenuManager.instance.MenuEffectClick(type, null, pitch, -1f, true, true);
		}

		/// <summary>
		/// Update and TickPicking call this every frame the wheel is up, stopping camera aim,
		/// dimming the top fade and setting the aim state to Stop.
		/// </summary>
		private static void HoldView()
		{
			if (CameraAim.Instance != null) CameraAim.Instance.OverrideAimStop();
			if (CameraTopFade.Instance != null) CameraTopFade.Instance.Set(0.5f, 0.1f);
			if (Aim.instance != null) Aim.instance.SetState(Aim.State.Stop);
		}

		/// <summary>
		/// Filled lazily by Picture, one texture per icon.
		/// </summary>
		private readonly Dictionary<Icon, Texture2D> icons = new Dictionary<Icon, Texture2D>();

		// ---------- eine Handvoll Flächen, im Code gemalt: kein Bildbestand ----------

		private static Texture2D Make(int size, Func<float, float, Color> pixel)
		{
			// The texture has no mipmaps and uses clamp wrapping, so samples at its edges do not
			// wrap around to the other side.
			var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
			var colors = new Color[size * size];
			// pixel receives each pixel's centre mapped to -1..1, with y rising from the bottom
			// row. For size 128, x = 0 gives -0.992 and x = 127 gives 0.992.
			for (int y = 0; y < size; y++)
				for (int x = 0; x < size; x++)
					colors[y * size + x] = pixel((x + 0.5f) / size * 2f - 1f, (y + 0.5f) / size * 2f - 1f);
			texture.SetPixels(colors);
			texture.Apply();
			return texture;
		}

		/// <summary>Abstand des Punkts zur Strecke von (ax,ay) bis (bx,by).</summary>
		private static float Line(float x, float y, float ax, float ay, float bx, float by)
		{
			// The point is projected onto the segment, the projection is clamped between the two
			// ends, and the distance to that nearest point is returned. This turns any segment
			// into a stroke with round caps.
			var pa = new Vector2(x - ax, y - ay);
			var ba = new Vector2(bx - ax, by - ay);
			return (pa - ba * Mathf.Clamp01(Vector2.Dot(pa, ba) / ba.sqrMagnitude)).magnitude;
		}

		private static float Dist(float x, float y, float cx, float cy) => new Vector2(x - cx, y - cy).magnitude;
		/// <summary>
		/// Ring is a band 2 * w wide around radius r; Box takes half-widths, so the box spans 2 * w
		/// by 2 * h.
		/// </summary>
		private static bool Ring(float x, float y, float cx, float cy, float r, float w) => Mathf.Abs(Dist(x, y, cx, cy) - r) < w;
		private static bool Box(float x, float y, float cx, float cy, float w, float h) => Mathf.Abs(x - cx) < w && Mathf.Abs(y - cy) < h;

		/// <summary>
		/// Tests whether a point in -1..1 space, y up, lies on the icon. Most shapes are unions of
		/// strokes of half-width w. Skull and Lock return false for their holes first, so holes win
		/// over the fill.
		/// </summary>
		private static bool Shape(Icon icon, float x, float y)
		{
			const float w = 0.085f;
			switch (icon)
			{
				case Icon.Ear: // Ring mit Bügel
					// The first term drops the lower-left quarter of the outer ring.
					return Ring(x, y, -0.05f, 0.2f, 0.55f, w) && !(y < 0.2f && x < 0)
						|| Line(x, y, 0.5f, 0.2f, 0.12f, -0.7f) < w
						|| Ring(x, y, -0.12f, -0.62f, 0.24f, w) && y < -0.6f
						|| Ring(x, y, -0.05f, 0.2f, 0.24f, 0.068f) && x < 0.1f;
				case Icon.Eye: // Augenlider mit Pupille
					// Each lid is an arc of a 0.98 circle whose centre lies on the far side, kept
					// only on its own half, plus a round pupil.
					return Mathf.Abs(Dist(x, y, 0f, -0.55f) - 0.98f) < w && y > 0
						|| Mathf.Abs(Dist(x, y, 0f, 0.55f) - 0.98f) < w && y <= 0
						|| Dist(x, y, 0f, 0f) < 0.25f;
				case Icon.Swap: // zwei Pfeile einander gegenüber
					return Line(x, y, -0.65f, 0.35f, 0.55f, 0.35f) < w
						|| Line(x, y, 0.62f, 0.35f, 0.3f, 0.67f) < w
						|| Line(x, y, 0.62f, 0.35f, 0.3f, 0.03f) < w
						|| Line(x, y, -0.55f, -0.35f, 0.65f, -0.35f) < w
						|| Line(x, y, -0.62f, -0.35f, -0.3f, -0.03f) < w
						|| Line(x, y, -0.62f, -0.35f, -0.3f, -0.67f) < w;
				case Icon.Skull:
					// Eyes and nose are cut out before any fill is tested.
					if (Dist(x, y, -0.24f, 0.12f) < 0.17f || Dist(x, y, 0.24f, 0.12f) < 0.17f
						|| Line(x, y, 0f, -0.12f, 0f, -0.22f) < 0.06f) return false;
					// In the jaw band, the fill keeps the outer sides, two teeth and the top
					// strip, leaving slots at |x| < 0.04 and 0.13 to 0.2 below y = -0.42.
					if (Box(x, y, 0f, -0.52f, 0.34f, 0.2f))
						return Mathf.Abs(x) > 0.2f
							|| Mathf.Abs(x) > 0.04f && Mathf.Abs(x) < 0.13f
							|| y > -0.42f;
					// Everything else inside this disc forms the cranium.
					return Dist(x, y, 0f, 0.17f) < 0.62f;
				case Icon.Fetch: // Figur mit Pfeil
					return Dist(x, y, 0.35f, 0.48f) < 0.22f
						|| Line(x, y, 0.35f, 0.15f, 0.35f, -0.65f) < 0.2f
						|| Line(x, y, -0.8f, -0.1f, -0.1f, -0.1f) < w
						|| Line(x, y, -0.06f, -0.1f, -0.36f, 0.2f) < w
						|| Line(x, y, -0.06f, -0.1f, -0.36f, -0.4f) < w;
				case Icon.Room: // Haustür mit Klinke
					return Line(x, y, -0.55f, -0.75f, -0.55f, 0.65f) < w
						|| Line(x, y, 0.55f, -0.75f, 0.55f, 0.65f) < w
						|| Line(x, y, -0.55f, 0.65f, 0.55f, 0.65f) < w
						|| Line(x, y, -0.75f, -0.75f, 0.75f, -0.75f) < w
						|| Dist(x, y, 0.25f, -0.08f) < 0.11f;
				case Icon.Lock: // Schloss mit Bügel und Schlüsselloch
					// The keyhole is a round hole with a slot below it.
					if (Dist(x, y, 0f, -0.28f) < 0.12f || Box(x, y, 0f, -0.45f, 0.05f, 0.14f)) return false;
					// The shackle is the upper half of a ring, with two short legs joining it to
					// the body.
					return Box(x, y, 0f, -0.32f, 0.55f, 0.42f)
						|| Ring(x, y, 0f, 0.2f, 0.34f, w) && y > 0.2f
						|| Box(x, y, -0.34f, 0.12f, w, 0.1f)
						|| Box(x, y, 0.34f, 0.12f, w, 0.1f);
				case Icon.Block: // durchgestrichener Kreis
					return Ring(x, y, 0f, 0f, 0.72f, w) || Line(x, y, -0.5f, 0.5f, 0.5f, -0.5f) < w;
				case Icon.Lure: // Rad: Nabe, Speichen, Zähne außen
					return Ring(x, y, 0f, 0f, 0.62f, 0.068f) || Ring(x, y, 0f, 0f, 0.28f, 0.0595f)
						|| Dist(x, y, 0f, 0f) < 0.09f
						|| Box(x, y, 0f, 0.72f, 0.05f, 0.2f) || Box(x, y, 0f, -0.72f, 0.05f, 0.2f)
						|| Box(x, y, 0.72f, 0f, 0.2f, 0.05f) || Box(x, y, -0.72f, 0f, 0.2f, 0.05f);
				case Icon.Doors: // Tür mit Strichen davor
					return Box(x, y, 0.15f, 0f, 0.36f, 0.72f) && Dist(x, y, -0.04f, 0f) > 0.11f
						|| Line(x, y, -0.85f, 0.45f, -0.45f, 0.28f) < 0.085f
						|| Line(x, y, -0.9f, 0f, -0.45f, 0f) < 0.085f
						|| Line(x, y, -0.85f, -0.45f, -0.45f, -0.28f) < 0.085f;
				case Icon.Pull: // Tür mit einem Pfeil, der hindurch hinein zieht
					return Line(x, y, 0.45f, -0.7f, 0.45f, 0.7f) < w
						|| Line(x, y, 0.45f, 0.7f, 0.1f, 0.7f) < w
						|| Line(x, y, 0.45f, -0.7f, 0.1f, -0.7f) < w
						|| Line(x, y, -0.8f, 0f, 0.15f, 0f) < w
						|| Line(x, y, 0.2f, 0f, -0.1f, 0.3f) < w
						|| Line(x, y, 0.2f, 0f, -0.1f, -0.3f) < w;
				case Icon.Altar: // Pentagramm im Ring
					// The outer ring is drawn first; the star lines follow.
					if (Ring(x, y, 0f, 0f, 0.74f, 0.068f)) return true;
					for (int i = 0; i < 5; i++)
					{
						// Vertices are 72° apart, starting at the top (π / 2).
						float a = Mathf.PI / 2f + i * Mathf.PI * 2f / 5f;
						// Each line joins a vertex to the one 144° further on, skipping one
						// vertex. Over five lines this draws the pentagram.
						float b2 = a + Mathf.PI * 0.8f;
						if (Line(x, y, Mathf.Cos(a) * 0.68f, Mathf.Sin(a) * 0.68f,
							Mathf.Cos(b2) * 0.68f, Mathf.Sin(b2) * 0.68f) < 0.051f) return true;
					}
					return false;
				default: // Regler-Leiste
					// Six vertical bars spaced 0.28 apart, from x = -0.7 to 0.7; bar 4 has a gap
					// across the middle, like a slider knob.
					for (int n = 0; n < 6; n++)
					{
						float ex = -0.7f + n * 0.28f;
						float h = n == 1 || n == 4 ? 0.65f : n == 3 ? 0.45f : n == 2 ? 0.22f : 0.28f;
						if (Line(x, y, ex, -h, ex, h) < 0.075f && !(n == 4 && Mathf.Abs(y) < 0.16f)) return true;
					}
					return false;
			}
		}

		private Texture2D Picture(Icon icon)
		{
			// The null check also catches a destroyed texture, which Unity compares as null, and
			// paints it again.
			if (icons.TryGetValue(icon, out var t) && t != null) return t;
			// Kanten glätten: neun Abtastungen je Bildpunkt.
			t = Make(128, (x, y) =>
			{
				// The samples are 0.005 apart, about a third of the 2/128 pixel width, so hits / 9
				// gives edge pixels partial alpha.
				int hits = 0;
				for (int ox = -1; ox <= 1; ox++)
					for (int oy = -1; oy <= 1; oy++)
						if (Shape(icon, x + ox * 0.005f, y + oy * 0.005f)) hits++;
				// White with coverage as alpha, so RawImage.color alone decides the tint.
				return new Color(1f, 1f, 1f, hits / 9f);
			});
			icons[icon] = t;
			return t;
		}

		// ==================== Aufbau, wie das Mimik-Rad ====================

		private enum Icon
		{
			Ear,
			Eye,
			Swap,
			Skull,
			Fetch,
			Room,
			Lock,
			Block,
			Lure,
			Doors,
			Voice,
			Pull,
			Altar
		}

		/// <summary>
		/// One slot on the wheel. run is invoked on key release, or on a left click in picking
		/// mode, and only when ready is true.
		/// </summary>
		private class Entry
		{
			public string name;
			public string info;
			public Icon icon;
			public bool active;
			/// <summary>Nicht bereit: blass gezeigt, beim Loslassen nur ein Absage-Ton.</summary>
			public bool ready = true;
			public Action run;
		}

		/// <summary>
		/// The UI objects for one slot. home is the middle of the ring band at the slot's angle,
		/// and delay is when its grow-in starts.
		/// </summary>
		private class Piece
		{
			public RectTransform root;
			public ExpressionWheelPortrait pie;
			public RawImage icon;
			public TextMeshProUGUI label;
			public Vector2 home;
			/// <summary>
			/// Drives the small enlargement of the hovered piece.
			/// </summary>
			public readonly SpringFloat hover = new SpringFloat { damping = 0.4f, speed = 30f };
			public float delay;
		}

		/// <summary>
		/// Written by Update and StartPicking, read by LateUpdate; each rebuild swaps in a new
		/// list.
		/// </summary>
		private List<Entry> entries = new List<Entry>();
		private readonly List<Piece> pieces = new List<Piece>();
		/// <summary>
		/// Drives the cursor's scale, toward 1 while open and 0 while closing.
		/// </summary>
		private readonly SpringFloat cursorSpring = new SpringFloat { damping = 0.4f, speed = 30f };
		/// <summary>
		/// Index into entries, or -1 for cancel.
		/// </summary>
		private int selected = -1;
		/// <summary>
		/// The virtual stick position, capped at Reach.
		/// </summary>
		private Vector2 aim;

		private RectTransform ui, piecesRoot;
		private ExpressionWheelPortrait cursor;
		private TextMeshProUGUI title, centerName, centerInfo, hint;
		private TMP_FontAsset font;
		private Material fontMat;
		private AnimationCurve itemCurve;
		/// <summary>
		/// Replaced by the game wheel's size multiplier when EnsureUi finds that wheel.
		/// </summary>
		private float wheelScale = 0.75f;
		/// <summary>
		/// int.MinValue stands for nothing built, which forces a Rebuild on the next opening.
		/// </summary>
		private int builtKey = int.MinValue;
		/// <summary>
		/// The last selection that played a hover sound.
		/// </summary>
		private int hovered = -1;
		/// <summary>
		/// The last move-sound step already played, or -1 for none.
		/// </summary>
		private int moveSoundOrder = -1;
		/// <summary>
		/// Seconds into the open animation, capped at Duration; it runs back toward zero while
		/// closing.
		/// </summary>
		private float anim;
		private bool shown, soundClosing;

		/// <summary>Baut das Rad bei Bedarf und spielt das Auf- und Zuklappen.</summary>
		private void LateUpdate()
		{
			// Unscaled time keeps the animation running when time scale is zero.
			float dt = Time.unscaledDeltaTime;
			if (open)
			{
				// Without a parent to attach to, nothing is shown and this is tried again next
				// frame.
				if (!EnsureUi()) return;
				// The key encodes the mode and the count. For example, page 1 with 3 entries gives
				// 10003, and picking with 3 entries gives 100003. A new key rebuilds the pieces
				// and replays the grow-in.
				int key = (picking ? 100000 : page * 10000) + entries.Count;
				if (key != builtKey) { Rebuild(); builtKey = key; anim = 0f; moveSoundOrder = -1; hovered = -1; }
				if (!shown)
				{
					shown = true;
					ui.gameObject.SetActive(true);
					anim = 0f; moveSoundOrder = -1; hovered = -1;
					// The cursor spring's lastPosition is zeroed through Acc.Set so the cursor
					// grows from nothing on each opening.
					Acc.Set(cursorSpring, "lastPosition", 0f);
				}
				anim = Mathf.Min(anim + dt, Duration);
			}
			else
			{
				if (!shown || ui == null) { shown = false; return; }
				// anim falls 1.5 times as fast as it rose, so a full close takes Duration / 1.5.
				anim -= dt * CloseSpeed;
				// Once fully closed, the key is reset so the next opening rebuilds.
				if (anim <= 0f) { shown = false; ui.gameObject.SetActive(false); builtKey = int.MinValue; return; }
			}

			Animate(dt);
		}

		/// <summary>
		/// With 6 pieces: 3 * 0.1 + 0.5 = 0.8 s. This matches Rebuild's largest delay, min(i, n -
		/// i) = 3 steps, plus one ItemTime.
		/// </summary>
		private float Duration => (pieces.Count / 2) * ItemDelay + ItemTime;   // Spiegelbildpaare nacheinander

		private bool EnsureUi()
		{
			// Built once; later calls reuse the same objects.
			if (ui != null) return true;

			// Am Ort des Mimik-Rads des Spiels, wenn dessen Platz aktiv ist - sonst unter dem HUD.
			PlayerExpressionWheel model = UnityEngine.Object.FindFirstObjectByType<PlayerExpressionWheel>(FindObjectsInactive.Include);
			Transform parent = null;
			// The game wheel's parent is used only while it is active in the hierarchy; its curve
			// and size multiplier are then copied too.
			if (model != null && model.wheelRoot != null && model.wheelRoot.parent != null && model.wheelRoot.parent.gameObject.activeInHierarchy)
			{
				parent = model.wheelRoot.parent;        // am selben Ort wie das im Spiel
				itemCurve = model.itemCurve;
				wheelScale = model.wheelSizeMultiplier;
			}
			else if (HUDCanvas.instance != null)
			{
				parent = HUDCanvas.instance.transform;
			}
			// With no parent, LateUpdate retries on later frames.
			if (parent == null) return false;

			// Schrift wie im Spiel: die der Energieanzeige.
			var text = EnergyUI.instance != null ? EnergyUI.instance.GetComponent<TextMeshProUGUI>() : null;
			if (text == null)
			{
				// Sonst irgendeine Schrift des umgebenden Canvas.
				Canvas canvas = parent.GetComponentInParent<Canvas>();
				text = canvas != null ? canvas.GetComponentInChildren<TextMeshProUGUI>(true) : null;
			}
			// If no text is found, font and fontMat stay null and Text keeps TextMeshPro's
			// defaults.
			font = text != null ? text.font : null;
			fontMat = text != null ? text.fontSharedMaterial : null;

			ui = NewRect("SelteRel_Rad", parent);
			// Am Ort des Vorbilds, sonst in der Mitte.
			if (model != null && parent == model.wheelRoot.parent)
			{
				// Copies the game wheel's anchors and position so this wheel sits in the same
				// place.
				RectTransform m = model.wheelRoot;
				ui.anchorMin = m.anchorMin; ui.anchorMax = m.anchorMax; ui.pivot = m.pivot;
				ui.anchoredPosition = m.anchoredPosition;
			}
			else
			{
				ui.anchorMin = ui.anchorMax = ui.pivot = new Vector2(0.5f, 0.5f);
				ui.anchoredPosition = Vector2.zero;
			}
			ui.sizeDelta = Vector2.one * Outer * 2f;
			// The scale is kept at least 0.01, so a zero multiplier cannot hide the wheel.
			ui.localScale = Vector3.one * Mathf.Max(0.01f, wheelScale);
			// Added last so it draws above its siblings in the parent.
			ui.SetAsLastSibling();
			// Created before the texts and the cursor, so all pieces draw beneath them.
			piecesRoot = NewRect("Segmente", ui);

			title = Text("Titel", ui, new Vector2(0f, 28f), 15f, Yellow, true);
			centerName = Text("Name", ui, new Vector2(0f, 4f), 12f, Color.white, true);
			centerInfo = Text("Info", ui, new Vector2(0f, -15f), 9f, new Color(1f, 1f, 1f, 0.6f), false);
			hint = Text("Hinweis", ui, new Vector2(0f, -178f), 9f, new Color(1f, 1f, 1f, 0.45f), false);
			foreach (var t in new[] { title, centerName, centerInfo })
				t.rectTransform.sizeDelta = new Vector2(154f, 20f);

			// The cursor is the last child of ui, so it draws above the pieces and texts.
			cursor = NewRect("Zeiger", ui).gameObject.AddComponent<ExpressionWheelPortrait>();
			cursor.raycastTarget = false;
			cursor.CursorSet();
			cursor.rectTransform.sizeDelta = Vector2.one * CursorSize * 2f;
			cursor.color = Yellow;
			// Stays hidden until LateUpdate shows it on an opening.
			ui.gameObject.SetActive(false);
			Plugin.Log.LogInfo("[SelteRel][HUD] Rad auf '" + parent.name + "' (Vorlage Mimik-Rad: " + (model != null ? "ja" : "nein") + ", Schrift: " + (font != null ? font.name : "keine") + ")");
			return true;
		}

		private RectTransform NewRect(string name, Transform parent)
		{
			// The new object takes the parent's layer so the same cameras render it.
			var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
			var rect = (RectTransform)go.transform;
			// SetParent with false keeps local values rather than world position.
			rect.SetParent(parent, false);
			return rect;
		}

		private TextMeshProUGUI Text(string name, Transform parent, Vector2 at, float size, Color color, bool bold)
		{
			var t = NewRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
			if (font != null) t.font = font;
			if (fontMat != null) t.fontSharedMaterial = fontMat;
			t.fontSize = size;
			t.color = color;
			t.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
			t.alignment = TextAlignmentOptions.Center;
			t.textWrappingMode = TextWrappingModes.NoWrap;
			t.overflowMode = TextOverflowModes.Overflow;
			t.raycastTarget = false;
			t.rectTransform.anchoredPosition = at;
			// Default size; the centre texts and piece labels override it after creation.
			t.rectTransform.sizeDelta = new Vector2(160f, 20f);
			return t;
		}

		private void Rebuild()
		{
			// Old pieces are destroyed before new ones are made from the current entries.
			foreach (var p in pieces) if (p.root != null) Destroy(p.root.gameObject);
			pieces.Clear();
			int n = entries.Count;
			// With no entries no pieces exist, but Animate still fills the centre texts.
			if (n == 0) return;
			// The chord that follows is the width of one piece, less a 3° gap. For n = 6: 252 *
			// sin(28.5°) ≈ 120. For n = 1, the half angle is capped at 90°, giving 252.
			float step = 360f / n;
			// Sehne eines Stücks auf dem mittleren Kreis.
			float chord = 2f * Radius * Mathf.Sin(Mathf.Min(90f, (step - 3f) / 2f) * Mathf.Deg2Rad);

			for (int i = 0; i < n; i++)
			{
				var p = new Piece();
				p.root = NewRect("Segment " + i, piecesRoot);
				// Die Flächen müssen so groß wie der Kreis sein, sonst bricht das Bild am
				// eigenen Quadrat ab - die Umrisse wären abgeschnittene Viertelkreise.
				p.root.sizeDelta = Vector2.one * Outer * 2f;
				p.pie = p.root.gameObject.AddComponent<ExpressionWheelPortrait>();
				// Each piece is 3° narrower than its step, which leaves the gaps between pieces.
				p.pie.PiePieceSet(i * step, step - 3f, Inner, Outer);

				float mid = i * step * Mathf.Deg2Rad;
				// The mid radius (88 + 164) / 2 = 126, measured clockwise from up, matches the
				// angles Select computes.
				p.home = new Vector2(Mathf.Sin(mid), Mathf.Cos(mid)) * ((Inner + Outer) / 2f);

				// For n = 6: min(120 - 8, 76) * 0.5 = 38, clamped to 32. For n = 12: 252 *
				// sin(13.5°) - 8 ≈ 51, giving about 25.4.
				float icon = Mathf.Clamp(Mathf.Min(chord - 8f, Outer - Inner) * 0.5f, 14f, 32f);
				var iconRect = NewRect("Symbol", p.root);
				// The icon sits 8 above the band centre, and the label goes below it.
				iconRect.anchoredPosition = p.home + new Vector2(0f, 8f);
				iconRect.sizeDelta = Vector2.one * icon;
				p.icon = iconRect.gameObject.AddComponent<RawImage>();
				// The icon texture is set only here, so it stays fixed until the next Rebuild.
				p.icon.texture = Picture(entries[i].icon);
				p.icon.raycastTarget = false;
				// Ein Schatten unter dem Symbol.
				var shadow = iconRect.gameObject.AddComponent<Shadow>();
				// Dark offset shadow down and to the right, to separate the white icon from the
				// piece.
				shadow.effectColor = new Color(0f, 0f, 0f, 0.75f);
				shadow.effectDistance = new Vector2(1.5f, -2f);

				// The label top sits just under the icon's lower edge.
				p.label = Text("Name", p.root, p.home + new Vector2(0f, -icon * 0.5f - 2f), 8f, Color.white, true);
				// Label width follows the chord but never drops below 30.
				p.label.rectTransform.sizeDelta = new Vector2(Mathf.Max(30f, chord - CursorSize), 12f);
				// Long names shrink from 8 down to 5 and are then cut off with an ellipsis.
				p.label.enableAutoSizing = true;
				p.label.fontSizeMin = 5f;
				p.label.fontSizeMax = 8f;
				p.label.overflowMode = TextOverflowModes.Ellipsis;
				// Spiegelbildpaare kommen GEMEINSAM, nicht nacheinander.
				p.delay = Mathf.Min(i, n - i) * ItemDelay;
				// Each piece starts at zero scale and grows once anim passes its delay. For n = 6,
				// piece 0 starts at 0 s, pieces 1 and 5 at 0.1 s, 2 and 4 at 0.2 s, and 3 at 0.3
				// s.
				p.root.localScale = Vector3.zero;
				pieces.Add(p);
			}
			// Keeps the cursor the last child of ui.
			cursor.transform.SetAsLastSibling();
		}

		private void Animate(float dt)
		{
			int n = pieces.Count;
			// Closing is any frame after open clears, while anim runs back to zero.
			bool closing = !open;

			// Jedes Teil tickt einzeln, sobald es nach außen tritt.
			MoveSounds(closing);

			// ==================== Auswahl ====================
			// Ein Ton, sobald ein neues Stück gewählt ist.
			if (!closing && selected != hovered)
			{
				// Remembering the selection means the hover sound plays once per change, not every
				// frame.
				hovered = selected;
				// A spring kick makes the cursor bounce, and the click pitch rises with the index.
				// For n = 5 and hovered 2, Lerp(1.2, 2, 0.5) = 1.6.
				if (hovered >= 0)
				{
					// Ein Stoß auf die Spring-Geschwindigkeit, damit der Zeiger beim Wechsel hüpft.
					Acc.Set(cursorSpring, "springVelocity", Acc.Get<float>(cursorSpring, "springVelocity", 0f) + 5f);

					// Die Tonhöhe steigt mit der Nummer des Stücks.
					Click(MenuManager.MenuClickEffectType.UIhover, Mathf.Lerp(1.2f, 2f, (float)hovered / Mathf.Max(1, n - 1)));
				}
			}

			// Bounded by both lists, so a frame where they differ in length cannot index past
			// either.
			for (int i = 0; i < n && i < entries.Count; i++)
			{
				var p = pieces[i];
				var e = entries[i];
				bool hot = !closing && i == selected;
				// Each piece's progress is measured from its own delay. Example: anim 0.35 and
				// delay 0.2 give t = 0.3.
				float t = Mathf.Clamp01((anim - p.delay) / ItemTime);
				// The game wheel's curve is used when present, otherwise the BackOut easing below.
				float eased = itemCurve != null ? itemCurve.Evaluate(t) : BackOut(t);
				// The hovered piece springs toward 3.5% larger; every other piece springs back to
				// its normal size.
				float size = SemiFunc.SpringFloatGet(p.hover, hot ? 0.035f : 0f, dt);
				// Max keeps the scale from going negative if a curve dips below zero.
				p.root.localScale = Vector3.one * Mathf.Max(0f, eased * (1f + size));

				var color = hot ? new Color(0.245f, 0.072f, 0.006f, 0.96f) : new Color(0f, 0f, 0f, e.ready ? 0.88f : 0.6f);
				// Active entries get a yellow rim; otherwise the rim is faint when not ready,
				// solid when hovered, and dim otherwise.
				var rim = e.active ? Yellow : new Color(1f, 1f, 1f, !e.ready ? 0.15f : hot ? 1f : 0.35f);
				p.pie.PiePieceVisualsSet(color, rim, e.active ? 6f : 3f);
				// Icons are faded when not ready, yellow when active and white otherwise.
				p.icon.color = !e.ready ? new Color(1f, 1f, 1f, 0.3f) : e.active ? Yellow : Color.white;
				p.label.text = e.name;
				p.label.color = new Color(1f, 1f, 1f, e.ready ? (hot ? 1f : 0.75f) : 0.3f);
			}

			// The title shows whether this is picking or which page is open.
			title.text = picking ? L.T("WEN?", "WHO?") : (page == 0 ? L.T("FÄHIGKEITEN", "ABILITIES") : "SABOTAGE");
			bool any = entries.Count > 0;
			// sel is null for cancel, or when selected no longer fits entries.
			var sel = selected >= 0 && selected < entries.Count ? entries[selected] : null;
			// An empty list gets a message for its mode, no selection reads as cancel, and a
			// selection that is not ready shows a not-ready text instead of its name.
			centerName.text = !any ? (picking ? L.T("niemand da", "nobody here") : (page == 0 ? L.T("nichts", "nothing") : L.T("keine Ladungen", "no charges")))
				: (sel == null ? L.T("abbrechen", "cancel") : sel.ready ? sel.name : L.T("nicht bereit", "not ready"));
			// The centre name turns red only when the selected entry is not ready.
			centerName.color = sel != null && !sel.ready ? new Color(1f, 0.35f, 0.3f) : Color.white;
			// A missing info string shows as empty text.
			centerInfo.text = sel?.info ?? "";
			// The hint shows picking's click controls, or the page switch otherwise.
			hint.text = picking ? L.T("Klick: reinziehen   Rechtsklick: abbrechen", "Click: pull in   Right click: cancel") : L.T("Mausrad: Seite wechseln", "Mouse wheel: switch page");

			// Die Schrift blendet mit den Stücken ein.
			float textAlpha = Mathf.Clamp01(anim / Mathf.Max(0.01f, ItemTime));
			// Because anim falls while closing, the texts fade out with the pieces.
			foreach (var t in new[] { title, centerName, centerInfo, hint }) t.alpha = textAlpha;

			// At full Reach the cursor sits 154 from the centre, which is Outer - CursorSize, so
			// it stays inside the wheel.
			cursor.rectTransform.anchoredPosition = aim * (Travel / Reach);
			// Spring target 1 while open and 0 while closing, so the cursor grows in and shrinks
			// out.
			float sizeValue = SemiFunc.SpringFloatGet(cursorSpring, closing ? 0f : 1f, dt);
			cursor.rectTransform.localScale = Vector3.one * Mathf.Max(0f, sizeValue);
			// The cursor is dimmer while nothing is selected.
			var c = Yellow; c.a = selected >= 0 ? 1f : 0.6f;
			cursor.color = c;
		}

		/// <summary>
		/// Je Spiegelpaar ein Schritt-Ton, sobald es nach außen tritt; beim Schließen
		/// in umgekehrter Reihenfolge.
		/// </summary>
		private void MoveSounds(bool closing)
		{
			// Nothing plays without a MenuManager or with no pieces.
			if (MenuManager.instance == null || pieces.Count == 0) return;
			// For 6 pieces this gives 3 steps after the first, matching the distinct delays in
			// Rebuild.
			int n = pieces.Count / 2;                       // die Spiegelpaare stehen gleichzeitig da
			// While closing, anim falls from Duration, so Duration - anim grows and steps are
			// counted in closing order.
			float t = closing ? Duration - anim : anim;
			// The step reached so far. Example: anim 0.25 gives floor(2.5) = 2.
			int shown = Mathf.Min(Mathf.FloorToInt(t / ItemDelay), n);

			if (closing != soundClosing)
			{
				// When the direction changes, the counter is rewound to the steps already passed
				// before this frame, so only steps crossed from now on play.
				soundClosing = closing;
				// Schon erklungene Schritte nicht wiederholen.
				moveSoundOrder = Mathf.Min(Mathf.FloorToInt(Mathf.Max(0f, t - Time.unscaledDeltaTime * CloseSpeed) / ItemDelay), n) - 1;
			}

			// Each step crossed since the last frame plays once, so a long frame plays several in
			// a row.
			for (int i = moveSoundOrder + 1; i <= shown; i++)
			{
				// Closing walks the steps in reverse, so the pitch falls.
				int o = closing ? n - i : i;
				// The pitch rises with the step. For n = 3, step 0 plays at 1.2 and step 3 at 2.
				MenuManager.instance.MenuEffectMove(Mathf.Lerp(1.2f, 2f, (float)o / Mathf.Max(1, n)), 0.5f);
			}
			// Playing up to shown includes it, so it is stored as the last step played.
			if (shown > moveSoundOrder) moveSoundOrder = shown;
		}

		private static float BackOut(float x)
		{
			// The overshoot constant of the common back-out ease.
			const float s = 1.70158f;
			x -= 1f;
			// Zero at x = 0 and one at x = 1, peaking above 1 on the way. Example: x = 0.5 gives 1
			// - 2.70158 * 0.125 + 1.70158 * 0.25 ≈ 1.088.
			return 1f + (s + 1f) * x * x * x + s * x * x;
		}
	}
}
