/*
 * Runs the local player's ghost mode. While the local avatar is disabled in a level, or in test
 * mode while alive, input moves a free position that slides along walls. A damped spring turns
 * that position into the smoothed view the camera shows. While flying, the ghost can hold eligible
 * physics objects, but only the master client or single player applies the pull forces; guests
 * send their grip point and target by Photon event. Energy drains while holding and on each
 * flicker and recharges otherwise. Remote ghosts broadcast their position, and a local ghost
 * renders them as shades that carry their voices.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Color = UnityEngine.Color;
using Mathf = UnityEngine.Mathf;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Time = UnityEngine.Time;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace SelteRel
{
    /// <summary>
    /// Der Poltergeist: nach dem Tod frei durch das Level fliegen, Gegenstände mit
    /// Telekinese tragen, Lampen flackern lassen. Beim Test-Geist übernimmt dieselbe
    /// Kamera auch lebend.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal class Poltergeist : MonoBehaviour, IOnEventCallback
    {
        // 196 Position: aktiv, xyz, yaw, pitch · 197 halten: viewId, lokal xyz, ziel xyz · 198 flackern: xyz
        public const byte EventGhost = 196;
        /// <summary>
        /// Grab updates go only to the master client, and OnEvent acts on them only there.
        /// </summary>
        public const byte EventGhostGrab = 197;
        public const byte EventFlicker = 198;

        /// <summary>
        /// Energy drains by 1/CarrySeconds per second while holding, so a full bar carries for 10
        /// seconds.
        /// </summary>
        private const float CarrySeconds = 10f;
        /// <summary>
        /// While flying or dead and not holding, energy refills by 1/RechargeSeconds per second, so
        /// empty to full takes 30 seconds.
        /// </summary>
        private const float RechargeSeconds = 30f;
        /// <summary>
        /// TryFlicker refuses below this amount, so a full bar allows two flickers in a row.
        /// </summary>
        private const float FlickerCost = 0.5f;
        /// <summary>
        /// Radius of the sphere that Move casts, which keeps the ghost this far from blocking
        /// colliders.
        /// </summary>
        private const float BodyRadius = 0.22f;

        /// <summary>
        /// Set in Awake; the static IsGhost uses it to reach the table of remote ghosts.
        /// </summary>
        internal static Poltergeist Instance;
        /// <summary>
        /// Test ghost flag. It makes Spirit true while alive and lets DebugView drive the main
        /// camera.
        /// </summary>
        internal static bool DebugActive;

        /// <summary>
        /// When false, the next DriveSpectate call picks a fresh start position; ResetGhost and
        /// StopDebug clear it.
        /// </summary>
        private bool hasPos;
        private Vector3 pos;
        /// <summary>
        /// First position passed to RememberDeath since the last reset, used once as the starting
        /// point.
        /// </summary>
        private Vector3 deathPos;
        private bool hasDeathPos;
        /// <summary>
        /// Raw look angles from input: yaw wraps into 0..360 and pitch is clamped to ±85 degrees in
        /// Fly.
        /// </summary>
        private float yaw, pitch;
        /// <summary>
        /// True if Fly ran in this frame or the frame before, recomputed in LateUpdate.
        /// </summary>
        private bool flying;
        /// <summary>
        /// Countdown that limits position broadcasts to one per 0.1 seconds while active.
        /// </summary>
        private float sendTimer;
        /// <summary>
        /// Last active flag sent, so a change can be sent at once and reliably.
        /// </summary>
        private bool sentActive;
        /// <summary>
        /// LocalDead from the previous Update; a switch from dead to alive triggers ResetGhost.
        /// </summary>
        private bool wasDead;

        // Was die Kamera wirklich zeigt: ein Faden hinter der Position, der
        // alles weiche Nachschwingen gibt.
        private Vector3 viewPos, viewVel;
        private float viewYaw, viewPitch;
        private float yawVel, pitchVel;
        /// <summary>
        /// Camera roll in degrees, eased toward the lean computed in Swing.
        /// </summary>
        private float roll;
        /// <summary>
        /// Spring-driven position that lags behind pos; viewPos is this plus a small bob.
        /// </summary>
        private Vector3 trail;

        // Geister-HUD: eigenes Fadenkreuz und Kraftbalken
        private RectTransform hudRoot;
        private RectTransform barFill;
        private Image crossImage;
        private Image barBack;
        private Image barFillImage;
        private TextMeshProUGUI barLabel;
        /// <summary>
        /// Fade factor from 0 to 1 for the bar, used as alpha in ApplyBar.
        /// </summary>
        private float barShow;
        /// <summary>
        /// Phase accumulator for the low-energy blink; it resets to 0 when energy is not low.
        /// </summary>
        private float lowBlink;
        /// <summary>
        /// Starts as Hidden so the first flying frame always differs and assigns a sprite.
        /// </summary>
        private Aim.State crossState = Aim.State.Hidden;
        /// <summary>
        /// Progress of the crosshair pop animation from 0 to 1; it restarts on each state change.
        /// </summary>
        private float crossPop = 1f;

        // Telekinese
        private bool grabbing;
        /// <summary>
        /// Whether Haunt's ray ended on an object that Eligible accepts.
        /// </summary>
        private bool aimed;
        /// <summary>
        /// Set when a hold ends because energy ran out or the object drifted too far. It blocks a
        /// new grab until the grab input is released.
        /// </summary>
        private bool grabLatch;
        private PhysGrabObject held;
        /// <summary>
        /// Grip point in the held object's local space, so it follows the object's rotation.
        /// </summary>
        private Vector3 heldLocal;
        /// <summary>
        /// Distance ahead of the view at which the grip is pulled, at least 0.6 m.
        /// </summary>
        private float heldDistance;
        /// <summary>
        /// Countdown to the next SendGrab, reloaded to 0.08 seconds.
        /// </summary>
        private float grabSend;

        /// <summary>
        /// Ghost power from 0 to 1, shown by the HUD bar.
        /// </summary>
        private float energy = 1f;
        /// <summary>
        /// Starts well in the past so flying is false until Fly first runs.
        /// </summary>
        private int flyingFrame = -10;
        /// <summary>
        /// Starts in the past so the first Swing call resets the spring state.
        /// </summary>
        private int swungFrame = -10;

        /// <summary>
        /// Active pulls by actor number, with 0 outside a room. Only filled on the master client or
        /// in single player, and applied in FixedUpdate.
        /// </summary>
        private readonly Dictionary<int, Pull> pulls = new Dictionary<int, Pull>();
        /// <summary>
        /// Running flickers by room module. Each entry stores the lamps' base intensities so they
        /// can be restored.
        /// </summary>
        private readonly Dictionary<Module, Flicker> flickers = new Dictionary<Module, Flicker>();
        /// <summary>
        /// Remote ghosts by Photon actor number, filled from position events.
        /// </summary>
        private readonly Dictionary<int, Other> others = new Dictionary<int, Other>();

        /// <summary>
        /// Materials for the primitive fallback shade, created once and shared by all shades.
        /// </summary>
        private static Material shade;
        private static Material eye;
        /// <summary>
        /// Baked figure mesh, built once; each shade gets its own instantiated copy.
        /// </summary>
        private static Mesh shadeMesh;
        private static Material shadeDepth;
        private static Material shadeGlow;

        /// <summary>
        /// Registers for Photon events and for every camera's pre-cull callback; OnDestroy undoes
        /// both.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            PhotonNetwork.AddCallbackTarget(this);
            Camera.onPreCull += DebugView;
        }

        private void OnDestroy()
        {
            // StopDebug here returns the camera and aim to normal if the test ghost was still on.
            Camera.onPreCull -= DebugView;
            PhotonNetwork.RemoveCallbackTarget(this);
            StopDebug();
        }

        /// <summary>Der Test-Geist setzt die Hauptkamera kurz vor jedem Bild auf den Geisterblick.</summary>
        private void DebugView(Camera cam)
        {
            // onPreCull fires for every camera, so only the game's main camera is moved to the
            // ghost view.
            if (DebugActive && GameDirector.instance != null && cam == GameDirector.instance.MainCamera)
                cam.transform.SetPositionAndRotation(viewPos, ViewRotation);
        }

        /// <summary>
        /// Dead means the avatar exists, a level is running, and its isDisabled field reads true.
        /// </summary>
        private static bool LocalDead()
        {
            PlayerAvatar me = PlayerAvatar.instance;
            return me != null && SemiFunc.RunIsLevel() && Acc.Get<bool>(me, "isDisabled", false);
        }

        /// <summary>
        /// The local player counts as a ghost while test mode is on or while dead.
        /// </summary>
        private static bool Spirit => DebugActive || LocalDead();

        /// <summary>
        /// Once a death position is stored, later calls are ignored until ResetGhost clears the
        /// flag.
        /// </summary>
        internal void RememberDeath(Vector3 p)
        {
            if (hasDeathPos) return;
            deathPos = p;
            hasDeathPos = true;
        }

        /// <summary>
        /// For the local player this follows Spirit. Another player counts as a ghost if disabled,
        /// or if an entry for their actor number is still in the others table.
        /// </summary>
        internal static bool IsGhost(PlayerAvatar p)
        {
            if (p == null) return false;
            if (p == PlayerAvatar.instance) return Spirit;
            if (Acc.Get<bool>(p, "isDisabled", false)) return true;
            return Instance != null && Instance.others.ContainsKey(SoulPlayers.ActorOf(p));
        }

        private void Update()
        {
            // In test mode the camera's local pose is zeroed every frame; DebugView then sets its
            // world pose just before culling.
            if (DebugActive && GameDirector.instance != null && GameDirector.instance.MainCamera != null)
            {
                Transform cam = GameDirector.instance.MainCamera.transform;
                cam.localPosition = Vector3.zero;
                cam.localRotation = Quaternion.identity;
            }

            PlayerAvatar me = PlayerAvatar.instance;
            // Outside a level or without an avatar, ghost state and test mode are reset and remote
            // shades are destroyed.
            if (me == null || !SemiFunc.RunIsLevel())
            {
                ResetGhost();
                StopDebug();
                ClearOthers();
                return;
            }

            bool dead = LocalDead();
            // Dying ends test mode, so the dead ghost starts fresh.
            if (dead && DebugActive) StopDebug();
            // After a revival the next death starts again from its own death position.
            if (wasDead && !dead) ResetGhost();
            wasDead = dead;

            Keyboard kb = Keyboard.current;
            // The test toggle only works in test mode, while alive, and when chat and menus are
            // closed. Starting is also refused while OutOfBodyController is active or busy.
            if (kb != null && Plugin.TestMode && !dead && InputFree() && kb[Plugin.GhostTestKey.Value].wasPressedThisFrame)
            {
                if (DebugActive) StopDebug();
                else if (!OutOfBodyController.Active && !OutOfBodyController.Busy) StartDebug(me);
            }

            // A ghost mutes the living every frame, because each mute call lasts only 0.2 seconds.
            if (Spirit)
            {
                MuteLiving();
                return;
            }
            // Destroys the shade objects but keeps the entries, so IsGhost still sees the remote
            // ghosts.
            ClearOthers();
        }

        /// <summary>
        /// Runs late in the frame (execution order 10000). TickDebug may call Fly before flying is
        /// worked out, and HUD, broadcast and shades all use that result.
        /// </summary>
        private void LateUpdate()
        {
            if (DebugActive) TickDebug();
            // A one-frame gap still counts as flying. With frameCount 500 and flyingFrame 499 the
            // difference is 1, so a Fly call that has not yet happened this frame does not drop
            // the ghost.
            flying = Time.frameCount - flyingFrame <= 1;
            // Alive and not flying gives a full bar. Otherwise energy refills only while not
            // holding; for example 0.5 reaches 1.0 after 15 seconds.
            if (!flying && !LocalDead()) energy = 1f;
            else if (!grabbing) energy = Mathf.Min(1f, energy + Time.unscaledDeltaTime / RechargeSeconds);
            // Leaving flight drops any held object.
            if (!flying) EndGrab();
            if (flying) GhostLook();
            TickHud();
            SendGhost();
            TickOthers();
            TickFlicker();
        }

        /// <summary>
        /// Clears the start position and death position, so the next DriveSpectate call chooses a
        /// new start.
        /// </summary>
        private void ResetGhost()
        {
            hasPos = false;
            hasDeathPos = false;
            energy = 1f;
            EndGrab();
        }

        /// <summary>
        /// False while chat is open or any menu page is set; other code may call it too, since it
        /// is internal and static.
        /// </summary>
        internal static bool InputFree()
        {
            if (ChatManager.instance != null && !ChatManager.instance.StateIsInactive()) return false;
            return MenuManager.instance == null || Acc.Get<Object>(MenuManager.instance, "currentMenuPage", null) == null;
        }

        /// <summary>
        /// The test ghost starts at the current camera pose. DeltaAngle maps the 0..360 euler pitch
        /// into -180..180, so 350 becomes -10 and fits Fly's ±85 clamp.
        /// </summary>
        private void StartDebug(PlayerAvatar me)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            DebugActive = true;
            hasPos = true;
            pos = cam.transform.position;
            Vector3 euler = cam.transform.rotation.eulerAngles;
            yaw = euler.y;
            pitch = Mathf.DeltaAngle(0f, euler.x);
            energy = 1f;
            Plugin.Log.LogInfo("[SelteRel][GEIST] Test-Geist an");
        }

        /// <summary>
        /// Does nothing unless test mode is on, so Update and OnDestroy can call it
        /// unconditionally. It restores aim, the camera's local pose, and the light cull target to
        /// the avatar.
        /// </summary>
        private void StopDebug()
        {
            if (!DebugActive) return;
            DebugActive = false;
            hasPos = false;
            EndGrab();
            if (CameraAim.Instance != null) CameraAim.Instance.OverridePlayerAimDisableReset();
            if (GameDirector.instance != null && GameDirector.instance.MainCamera != null)
            {
                Transform cam = GameDirector.instance.MainCamera.transform;
                cam.localPosition = Vector3.zero;
                cam.localRotation = Quaternion.identity;
            }
            if (PlayerAvatar.instance != null)
                SemiFunc.LightManagerSetCullTargetTransform(PlayerAvatar.instance.transform);
            Plugin.Log.LogInfo("[SelteRel][GEIST] Test-Geist aus");
        }

        /// <summary>Lebend im Test: der Körper bleibt stehen und unverwundbar, die Kamera fliegt.</summary>
        private void TickDebug()
        {
            // Called every LateUpdate in test mode. Each override is renewed with short timer
            // arguments, which keeps the body frozen and unhurt and disables normal aiming while
            // the camera flies.
            PlayerController controller = PlayerController.instance;
            Camera cam = GameDirector.instance != null ? GameDirector.instance.MainCamera : null;
            if (controller == null || cam == null) return;
            controller.Kinematic(0.2f);
            PlayerHealth health = Acc.Get<PlayerHealth>(PlayerAvatar.instance, "playerHealth", null);
            if (health != null) health.InvincibleSet(0.5f);
            controller.OverrideSpeed(0f, 0.2f, -1f);
            controller.OverrideJumpCooldown(0.2f);
            if (PhysGrabber.instance != null) PhysGrabber.instance.OverrideGrabDisable(0.2f);
            CameraAim.Instance.OverridePlayerAimDisable(true);
            Fly();
        }

        /// <summary>Übernimmt die Zuschauerkamera nach dem Tod: statt anderen Spielern zuzusehen fliegt der Geist.</summary>
        internal void DriveSpectate(SpectateCamera sc)
        {
            // Drives the spectate camera as the ghost view for this frame and handles the switch
            // to the death head on Interact.
            PlayerAvatar me = PlayerAvatar.instance;
            PlayerDeathHead head = Acc.Get<PlayerDeathHead>(PlayerController.instance.playerAvatarScript, "playerDeathHead", null);
            Camera mainCam = Acc.Get<Camera>(sc, "MainCamera", null);
            Camera topCam = Acc.Get<Camera>(sc, "TopCamera", null);

            // First frame of a ghost: start at the recorded death position if there is one, else
            // at the spectate camera. Yaw comes from the avatar and pitch is level.
            if (!hasPos)
            {
                pos = hasDeathPos ? deathPos : sc.transform.position;
                yaw = me.transform.eulerAngles.y;
                pitch = 0f;
                hasPos = true;
                energy = 1f;
                Plugin.Log.LogInfo($"[SelteRel][GEIST] Poltergeist ab {pos}");
            }

            // A pending state impulse on the spectate camera is handled here instead. Fog, clip
            // plane, field of view, camera rig and audio listener are restored, and the spectated
            // player is cleared. The impulse is cleared, and a 0.5 second state timer delays the
            // Interact check below.
            if (Acc.Get<bool>(sc, "stateImpulse", false))
            {
                float farClip = Acc.Get<float>(sc, "previousFarClipPlane", 70f);
                RenderSettings.fog = true;
                RenderSettings.fogStartDistance = 0f;
                mainCam.farClipPlane = farClip;
                mainCam.fieldOfView = CameraZoom.Instance.playerZoomDefault;
                if (topCam != null) topCam.fieldOfView = mainCam.fieldOfView;
                mainCam.transform.localPosition = Vector3.zero;
                mainCam.transform.localRotation = Quaternion.identity;
                AudioManager.instance.AudioListener.TargetPositionTransform = mainCam.transform;
                GhostCameraExt.LocalCamera(me).Teleported();
                if (head != null) head.SpectatedSet(false);
                Acc.Set(sc, "player", null);
                Acc.Set(sc, "playerOverride", null);
                Acc.Set(sc, "stateTimer", 0.5f);
                Acc.Set(sc, "stateImpulse", false);
                if (SemiFunc.IsMultiplayer()) SemiFunc.HUDSpectateSetName("");
            }

            // Every frame: disable normal aiming, keep the spectate UI, fly, then put the spectate
            // camera at the smoothed view pose.
            CameraAim.Instance.OverridePlayerAimDisable(true);
            SemiFunc.UIShowSpectate();
            Fly();
            sc.transform.SetPositionAndRotation(viewPos, ViewRotation);
            // A near clip of 0.01 m is far below the 0.22 m distance Move keeps from walls.
            mainCam.nearClipPlane = 0.01f;
            RenderSettings.fogStartDistance = 0f;
            // Light culling follows the ghost unless ListenController's watch mode is active; the
            // target is only set when it changes.
            if (!ListenController.WatchActive && LightManager.instance != null && LightManager.instance.lightCullTarget != sc.transform)
                SemiFunc.LightManagerSetCullTargetTransform(sc.transform);

            // Der Raum, in dem der Geist schwebt, gilt als Raum des Spielers.
            RoomVolumeCheck roomCheck = me.RoomVolumeCheck;
            // The room at the ghost's position replaces the avatar's current room list, if such a
            // room is found.
            RoomVolume room = RoomAt(pos);
            if (roomCheck != null && roomCheck.CurrentRooms != null && room != null)
            {
                roomCheck.CurrentRooms.Clear();
                roomCheck.CurrentRooms.Add(room);
            }

            // Once the state timer runs out, Interact switches to the Head state through the
            // private UpdateState, if the head exists and has enough energy. The hold is dropped
            // and flyingFrame reset, so the next LateUpdate sees flying as false and hides the
            // ghost HUD.
            float stateTimer = Acc.Get<float>(sc, "stateTimer", 0f);
            if (stateTimer <= 0f && head != null && Acc.Get<bool>(sc, "headEnergyEnough", false) && InputFree()
                && SemiFunc.InputDown(InputKey.Interact))
            {
                Acc.Set(sc, "headOverride", false);
                EndGrab();
                flyingFrame = -10;
                AccessTools.Method(typeof(SpectateCamera), "UpdateState").Invoke(sc, new object[] { SpectateCamera.State.Head });
                return;
            }
            // The timer counts down on scaled time, and only while the ghost keeps flying here.
            Acc.Set(sc, "stateTimer", stateTimer - Time.deltaTime);
        }

        /// <summary>
        /// Marks this frame as flying, applies look and move input when input is free, then updates
        /// the spring view and telekinesis.
        /// </summary>
        private void Fly()
        {
            flyingFrame = Time.frameCount;
            bool free = InputFree();
            if (free && !Acc.Get<bool>(CameraAim.Instance, "overrideAimStop", false))
            {
                float lookX, lookY;
                if (InputManager.instance.AimIsGamepad())
                {
                    Vector2 stick = InputManager.instance.GamepadAimDeltaGet();
                    lookX = stick.x;
                    lookY = stick.y;
                }
                else
                {
                    lookX = SemiFunc.InputMouseX() * CameraAim.Instance.AimSpeedGet();
                    lookY = SemiFunc.InputMouseY() * CameraAim.Instance.AimSpeedGet();
                    if (GameplayManager.instance != null && Acc.Get<bool>(GameplayManager.instance, "aimInvertVertical", false))
                        lookY = -lookY;
                }
                // Both look axes are scaled by 1.5. For example, pitch 80 with mouse Y of -10
                // gives 80 + 15 = 95, clamped to 85.
                yaw = Mathf.Repeat(yaw + lookX * 1.5f, 360f);
                pitch = Mathf.Clamp(pitch - lookY * 1.5f, -85f, 85f);
            }
            if (free)
            {
                Quaternion look = Quaternion.Euler(pitch, yaw, 0f);
                // Movement follows the full look direction including pitch, so forward input
                // climbs while looking up; Jump rises and Crouch sinks.
                Vector3 move = look * Vector3.forward * SemiFunc.InputMovementY() + look * Vector3.right * SemiFunc.InputMovementX();
                if (SemiFunc.InputHold(InputKey.Jump)) move += Vector3.up;
                if (SemiFunc.InputHold(InputKey.Crouch)) move += Vector3.down;
                // Only vectors longer than 1 are normalized: forward plus right becomes 0.707
                // each, while a half-pressed stick keeps half speed.
                if (move.sqrMagnitude > 1f) move.Normalize();
                // Speed is at least 0.5 per second and uses unscaled time, so time scale does not
                // slow the ghost.
                Move(move * Mathf.Max(0.5f, Plugin.GhostSpeed.Value) * Time.unscaledDeltaTime);
            }
            // These run even without free input, so the view keeps settling and Haunt releases any
            // hold.
            Swing();
            Haunt(free);
        }

        /// <summary>
        /// Built from the smoothed angles plus roll; both the camera and Haunt's ray use it.
        /// </summary>
        private Quaternion ViewRotation => Quaternion.Euler(viewPitch, viewYaw, roll);

        /// <summary>
        /// Damped springs pull the trail and the view angles toward pos, yaw and pitch. With
        /// stiffness 38 and damping 8.5, and 70 and 11 for angles, both are below critical damping
        /// (about 12.3 and 16.7), so the view slightly overshoots.
        /// </summary>
        private void Swing()
        {
            // War der Geist eben nicht unterwegs, fängt der Faden direkt an der Position an.
            if (Time.frameCount - swungFrame > 1)
            {
                // A gap of more than one frame snaps the spring state to the current pose, so
                // resuming flight does not swing in from an old position.
                trail = pos;
                viewVel = Vector3.zero;
                viewYaw = yaw;
                viewPitch = pitch;
                yawVel = pitchVel = roll = 0f;
            }
            swungFrame = Time.frameCount;
            // The step is capped at 50 ms, so a long frame cannot make the explicit integration
            // jump far.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            float t = Time.unscaledTime;
            viewVel += ((pos - trail) * 38f - viewVel * 8.5f) * dt;
            trail += viewVel * dt;
            // DeltaAngle takes the short way round, so moving from 359 to 1 degree is a 2 degree
            // step, not -358.
            yawVel += (Mathf.DeltaAngle(viewYaw, yaw) * 70f - yawVel * 11f) * dt;
            viewYaw += yawVel * dt;
            pitchVel += ((pitch - viewPitch) * 70f - pitchVel * 11f) * dt;
            viewPitch += pitchVel * dt;
            // Sideways part of the trail's velocity, measured in the horizontal view frame.
            float side = Vector3.Dot(viewVel, Quaternion.Euler(0f, viewYaw, 0f) * Vector3.right);
            // Leans against turning and drifting, clamped to ±10 degrees, plus a slow ±1.8 degree
            // sway. For example, yawVel 100 with no drift gives -5 degrees.
            float lean = Mathf.Clamp(-yawVel * 0.05f - side * 1.6f, -10f, 10f) + Mathf.Sin(t * 0.7f) * 1.8f;
            roll = Mathf.Lerp(roll, lean, dt * 3.5f);
            // Adds a 7 cm vertical bob and a 4 cm sideways sway to the trail.
            viewPos = trail + Vector3.up * (Mathf.Sin(t * 1.5f) * 0.07f)
                + Quaternion.Euler(0f, viewYaw, 0f) * Vector3.right * (Mathf.Sin(t * 0.85f) * 0.04f);
        }

        /// <summary>Kalter, entsättigter Geisterblick mit Körnung und atmender Vignette.</summary>
        private void GhostLook()
        {
            // Reapplied each flying LateUpdate under the "Ghost" owner. The pulse runs from 0 to
            // 1, so the vignette intensity breathes between 0.45 and 0.50.
            GameObject owner = VanillaLook.Owner("Ghost");
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 0.8f);
            VanillaLook.Filter(new Color(0.6f, 0.78f, 1.25f), 0.9f);
            VanillaLook.Saturation(owner, -60f, VanillaLook.Ambient, 3f, 2f);
            VanillaLook.Contrast(owner, 10f, VanillaLook.Ambient, 3f, 2f);
            VanillaLook.Grain(owner, 0.7f, 3f, 2f);
            VanillaLook.Vignette(owner, new Color(0f, 0.015f, 0.08f), 0.45f + 0.05f * pulse, 0.9f, VanillaLook.Ambient, 4f, 3f);
        }

        /// <summary>
        /// Layers that can block movement and grab rays; the mask is rebuilt on each access.
        /// </summary>
        private static int SolidMask =>
            LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");

        private static bool Blocks(Collider c)
        {
            // Triggers, players, tumbling players and enemies never block the ghost.
            if (c == null || c.isTrigger) return false;
            if (c.GetComponentInParent<PlayerAvatar>() != null || c.GetComponentInParent<PlayerController>() != null
                || c.GetComponentInParent<PlayerTumble>() != null || c.GetComponentInParent<EnemyParent>() != null) return false;
            // Lose Gegenstände halten den Geist nicht auf, Türen und Scharniere schon.
            PhysGrabObject o = c.GetComponentInParent<PhysGrabObject>();
            // Only grab objects with a hinge block; colliders without a grab object always block.
            return o == null || o.GetComponent<PhysGrabHinge>() != null;
        }

        /// <summary>Bewegt den Geist und gleitet an Wänden entlang statt durch sie hindurch.</summary>
        private void Move(Vector3 delta)
        {
            // Up to three slide steps. Each step casts the body sphere along the remaining delta,
            // stops 2 cm short of the nearest blocker, and projects what is left onto the hit
            // plane. For example, moving 0.3 m into a wall hit at 0.1 m advances 0.08 m; the
            // remaining 0.22 m slides along the wall, or vanishes if the hit is head-on.
            for (int i = 0; i < 3 && delta.sqrMagnitude > 1e-08f; i++)
            {
                float dist = delta.magnitude;
                Vector3 dir = delta / dist;
                float best = float.MaxValue;
                Vector3 normal = Vector3.zero;
                foreach (RaycastHit h in Physics.SphereCastAll(pos, BodyRadius, dir, dist + 0.02f, SolidMask,
                    QueryTriggerInteraction.Ignore))
                {
                    // Hits at distance 0, where the sphere already overlaps something, are
                    // skipped, so overlap does not freeze movement.
                    if (h.distance <= 0f || h.distance >= best || !Blocks(h.collider)) continue;
                    best = h.distance; normal = h.normal;
                }
                // With no blocker the whole delta is applied; after three steps any remaining
                // movement is dropped.
                if (best == float.MaxValue) { pos += delta; return; }
                float step = Mathf.Max(0f, best - 0.02f);
                pos += dir * step;
                delta = Vector3.ProjectOnPlane(dir * (dist - step), normal);
            }
        }

        private static RoomVolume RoomAt(Vector3 p)
        {
            // Checks a 0.2 m sphere on all layers, including triggers, and returns the first
            // RoomVolume with a module, or null outside rooms.
            foreach (Collider c in Physics.OverlapSphere(p, 0.2f, ~0, QueryTriggerInteraction.Collide))
            {
                RoomVolume r = c.GetComponentInParent<RoomVolume>();
                if (r != null && r.Module != null) return r;
            }
            return null;
        }

        private void TickHud()
        {
            // When flying, the HUD is built lazily and updated. When not, the bar fades out over
            // 0.25 seconds and then the root is deactivated.
            bool show = flying;
            if (show && !BuildHud()) return;
            if (hudRoot == null) return;
            if (!show)
            {
                barShow = Mathf.MoveTowards(barShow, 0f, Time.unscaledDeltaTime * 4f);
                if (barShow <= 0f && hudRoot.gameObject.activeSelf) hudRoot.gameObject.SetActive(false);
                ApplyBar();
                return;
            }
            if (!hudRoot.gameObject.activeSelf) hudRoot.gameObject.SetActive(true);
            // The game's own crosshair stays hidden while the ghost's replaces it.
            if (Aim.instance != null) Aim.instance.SetState(Aim.State.Hidden);

            // Priority order: holding, then aiming at an eligible object, then default.
            Aim.State state = grabbing ? Aim.State.Grab : aimed ? Aim.State.Grabbable : Aim.State.Default;
            if (state != crossState)
            {
                crossState = state;
                crossPop = 0f;
                // Falls back to the default sprite when the game has none for this state.
                if (!SetCross(state)) SetCross(Aim.State.Default);
            }
            // kurzes Aufploppen beim Wechsel des Fadenkreuzes
            crossPop = Mathf.Min(1f, crossPop + Time.unscaledDeltaTime * 8f);
            // The pop peaks mid-way: at crossPop 0.5 the scale is 1 + 0.35 × 1 × 0.5 = 1.175, and
            // it is 1 at both ends; it lasts 1/8 second.
            float scale = 1f + 0.35f * Mathf.Sin(crossPop * Mathf.PI) * (1f - crossPop);
            crossImage.rectTransform.localScale = Vector3.one * scale;
            barShow = Mathf.MoveTowards(barShow, 1f, Time.unscaledDeltaTime * 4f);
            ApplyBar();
        }

        private void ApplyBar()
        {
            if (barFill == null) return;
            // The fill's left pivot makes the x scale shrink it toward the left as energy falls.
            barFill.localScale = new Vector3(Mathf.Clamp01(energy), 1f, 1f);
            bool low = energy < 0.2f;
            // Below 20 percent the fill blinks between blue and red, with a period of about 1.05
            // seconds (2π/6). Holding turns it white.
            lowBlink = low ? lowBlink + Time.unscaledDeltaTime * 6f : 0f;
            Color normalColor = new Color(0.62f, 0.86f, 1f);
            Color warnColor = new Color(1f, 0.3f, 0.25f);
            Color fill = low ? Color.Lerp(normalColor, warnColor, 0.5f + 0.5f * Mathf.Sin(lowBlink))
                : grabbing ? Color.white : normalColor;
            fill.a = barShow;
            barFillImage.color = fill;
            barBack.color = new Color(0f, 0f, 0f, 0.6f * barShow);
            barLabel.alpha = 0.85f * barShow;
            // The crosshair disappears as soon as flight ends, while the bar is still fading.
            crossImage.enabled = flying;
        }

        /// <summary>Nimmt das Bild des Spiel-Fadenkreuzes für diesen Zustand, leicht bläulich getönt.</summary>
        private bool SetCross(Aim.State state)
        {
            Aim aim = Aim.instance;
            if (aim == null || aim.aimStates == null) return false;
            foreach (Aim.AimState entry in aim.aimStates)
            {
                if (entry.State != state || entry.Sprite == null) continue;
                crossImage.sprite = entry.Sprite;
                // Tints the game's color 45 percent toward pale blue but keeps its alpha.
                crossImage.color = Color.Lerp(entry.Color, new Color(0.7f, 0.88f, 1f, entry.Color.a), 0.45f);
                return true;
            }
            return false;
        }

        private bool BuildHud()
        {
            // Built once. It returns false until both Aim and HUDCanvas exist, so TickHud retries
            // every flying frame.
            if (hudRoot != null) return true;
            Aim aim = Aim.instance;
            HUDCanvas canvas = HUDCanvas.instance;
            if (aim == null || canvas == null) return false;

            hudRoot = NewUi("SelteRel_GeistHUD", canvas.transform);
            hudRoot.anchorMin = Vector2.zero;
            hudRoot.anchorMax = Vector2.one;
            hudRoot.offsetMin = hudRoot.offsetMax = Vector2.zero;

            // Fadenkreuz an der Stelle des Spiel-Fadenkreuzes
            RectTransform aimRect = (RectTransform)aim.transform;
            // Created under the game crosshair's parent so its anchors and size copy in the same
            // space, then moved under the root while keeping its world placement.
            RectTransform cross = NewUi("Fadenkreuz", aimRect.parent);
            cross.anchorMin = aimRect.anchorMin;
            cross.anchorMax = aimRect.anchorMax;
            cross.pivot = aimRect.pivot;
            cross.anchoredPosition = aimRect.anchoredPosition;
            cross.sizeDelta = aimRect.sizeDelta;
            cross.SetParent(hudRoot, true);
            crossImage = cross.gameObject.AddComponent<Image>();
            crossImage.raycastTarget = false;
            crossImage.preserveAspect = true;
            // Reset so TickHud assigns a sprite on the next update.
            crossState = Aim.State.Hidden;

            // Kraftbalken, bemessen nach der Schrift der Energieanzeige
            TextMeshProUGUI energyText = EnergyUI.instance != null ? EnergyUI.instance.GetComponent<TextMeshProUGUI>() : null;
            // The bar scales with the energy text's font size, default 30. At 30 it is 135 wide,
            // 4.8 high and 48 above the bottom edge.
            float fontSize = energyText != null ? energyText.fontSize : 30f;
            RectTransform bar = NewUi("Geisterkraft", hudRoot);
            bar.anchorMin = bar.anchorMax = new Vector2(0.5f, 0f);
            bar.pivot = new Vector2(0.5f, 0f);
            bar.anchoredPosition = new Vector2(0f, fontSize * 1.6f);
            bar.sizeDelta = new Vector2(fontSize * 4.5f, Mathf.Max(3f, fontSize * 0.16f));
            barBack = bar.gameObject.AddComponent<Image>();
            barBack.raycastTarget = false;
            Shadow barShadow = bar.gameObject.AddComponent<Shadow>();
            barShadow.effectColor = new Color(0f, 0f, 0f, 0.75f);
            barShadow.effectDistance = new Vector2(1.5f, -2f);

            barFill = NewUi("Fuellung", bar);
            barFill.anchorMin = Vector2.zero;
            barFill.anchorMax = Vector2.one;
            // The fill sits 1 unit inside the bar on every side.
            barFill.offsetMin = Vector2.one;
            barFill.offsetMax = -Vector2.one;
            barFill.pivot = new Vector2(0f, 0.5f);
            barFillImage = barFill.gameObject.AddComponent<Image>();
            barFillImage.raycastTarget = false;

            barLabel = NewUi("Text", bar).gameObject.AddComponent<TextMeshProUGUI>();
            if (energyText != null)
            {
                barLabel.font = energyText.font;
                barLabel.fontSharedMaterial = energyText.fontSharedMaterial;
            }
            barLabel.text = L.T("GEISTERKRAFT", "GHOST POWER");
            // At font size 30 the label is 9.6 high and sits 2 units above the bar.
            barLabel.fontSize = fontSize * 0.32f;
            barLabel.alignment = TextAlignmentOptions.Bottom;
            barLabel.textWrappingMode = TextWrappingModes.NoWrap;
            barLabel.overflowMode = TextOverflowModes.Overflow;
            barLabel.color = new Color(0.75f, 0.9f, 1f);
            barLabel.raycastTarget = false;
            RectTransform label = barLabel.rectTransform;
            label.anchorMin = new Vector2(0f, 1f);
            label.anchorMax = new Vector2(1f, 1f);
            label.pivot = new Vector2(0.5f, 0f);
            label.anchoredPosition = new Vector2(0f, 2f);
            label.sizeDelta = new Vector2(0f, fontSize * 0.4f);

            // Starts invisible, so the bar fades in.
            barShow = 0f;
            Plugin.Log.LogInfo($"[SelteRel][HUD] Geister-HUD gebaut (Fadenkreuz {aimRect.sizeDelta}, Schrift {fontSize:0})");
            return true;
        }

        private static RectTransform NewUi(string name, Transform parent)
        {
            // New UI objects take the parent's layer and keep their local placement when parented.
            GameObject go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>Was der Geist bewegen darf: Türen und Scharniere, kleine Wertsachen und leichte Gegenstände.</summary>
        private static bool Eligible(PhysGrabObject o)
        {
            if (o == null) return false;
            // A hinge qualifies while its dead field is false, before any other check.
            PhysGrabHinge hinge = o.GetComponent<PhysGrabHinge>();
            if (hinge != null) return !Acc.Get<bool>(hinge, "dead", false);
            if (o.GetComponent<PlayerTumble>() != null || o.GetComponent<PlayerDeathHead>() != null
                || o.GetComponent<EnemyRigidbody>() != null) return false;
            // Players, death heads, enemies, carts and vehicles are never eligible.
            if (o.GetComponent<PhysGrabCart>() != null || o.GetComponent<ItemVehicle>() != null) return false;
            ValuableObject valuable = o.GetComponent<ValuableObject>();
            // Valuables qualify only up to the Small volume type in the enum's order. Other
            // objects need item attributes and an original mass no greater than the configured
            // limit; anything else is refused.
            if (valuable != null) return valuable.volumeType <= ValuableVolume.Type.Small;
            return o.GetComponent<ItemAttributes>() != null && Mathf.Max(o.massOriginal, 0f) <= Plugin.GhostItemMass.Value;
        }

        private void Haunt(bool free)
        {
            // The grab ray starts at the smoothed view and follows its forward direction, the same
            // view the camera shows.
            Vector3 forward = ViewRotation * Vector3.forward;
            PhysGrabObject target = null;
            RaycastHit hit = default;
            float reach = Mathf.Max(1f, Plugin.GhostReach.Value);
            // RaycastAll returns hits in no set order, so reach shrinks to each closer hit. The
            // nearest non-player hit wins, and a wall in front hides objects behind it.
            foreach (RaycastHit h in Physics.RaycastAll(viewPos, forward, reach, SolidMask, QueryTriggerInteraction.Ignore))
            {
                if (h.distance >= reach || h.collider.GetComponentInParent<PlayerController>() != null) continue;
                reach = h.distance;
                hit = h;
                target = h.collider.GetComponentInParent<PhysGrabObject>();
            }
            aimed = target != null && Eligible(target);

            // Releasing the grab input, or losing free input, ends the hold and clears the latch.
            if (!(free && SemiFunc.InputHold(InputKey.Grab)))
            {
                grabLatch = false;
                EndGrab();
            }
            else if (!grabbing && !grabLatch && aimed && energy > 0.05f)
            {
                held = target;
                grabbing = true;
                grabSend = 0f;
                // The hold keeps the grip point on the object and its distance from the view, at
                // least 0.6 m.
                heldLocal = held.transform.InverseTransformPoint(hit.point);
                heldDistance = Mathf.Max(0.6f, hit.distance);
            }

            if (grabbing)
            {
                // For example, a full bar drains to empty in 10 seconds of holding.
                energy -= Time.unscaledDeltaTime / CarrySeconds;
                // Kraft leer oder zu weit weg: loslassen, bis die Taste neu gedrückt wird
                if (held == null || energy <= 0f
                    || (held.transform.TransformPoint(heldLocal) - viewPos).magnitude > Plugin.GhostReach.Value + 2f)
                {
                    energy = Mathf.Max(0f, energy);
                    grabLatch = true;
                    EndGrab();
                }
                else
                {
                    // Updates go out every 0.08 seconds, well within the 0.3 seconds after which a
                    // host pull expires.
                    grabSend -= Time.unscaledDeltaTime;
                    if (grabSend <= 0f)
                    {
                        grabSend = 0.08f;
                        // The target is the point heldDistance ahead along the current view
                        // direction.
                        SendGrab(held, heldLocal, viewPos + forward * heldDistance);
                    }
                }
            }

            Keyboard kb = Keyboard.current;
            // Flicker is read from a keyboard key only, while input is free.
            if (free && kb != null && kb[Plugin.GhostFlickerKey.Value].wasPressedThisFrame) TryFlicker();
        }

        /// <summary>
        /// Clears only local state; a host pull stops by itself 0.3 seconds after its last update.
        /// </summary>
        private void EndGrab()
        {
            grabbing = false;
            held = null;
        }

        /// <summary>Gezogen wird nur beim Host; Gäste schicken ihm Griffpunkt und Ziel.</summary>
        private void SendGrab(PhysGrabObject o, Vector3 local, Vector3 target)
        {
            // The master client or single player applies the pull directly under its own actor
            // number.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                HostPull(LocalActor, o, local, target);
                return;
            }
            // Guests need a PhotonView to name the object. The event is unreliable because a new
            // update follows every 0.08 seconds.
            PhotonView view = o.GetComponent<PhotonView>();
            if (view == null) return;
            PhotonNetwork.RaiseEvent(EventGhostGrab,
                new object[] { view.ViewID, local.x, local.y, local.z, target.x, target.y, target.z },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendUnreliable);
        }

        /// <summary>
        /// 0 outside a room, which is the pulls key in single player.
        /// </summary>
        private static int LocalActor => PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : 0;

        private void HostPull(int actor, PhysGrabObject o, Vector3 local, Vector3 target)
        {
            // Eligibility is checked again on the host. Each actor has one pull entry, so
            // switching objects replaces the previous one.
            if (!Eligible(o)) return;
            if (!pulls.TryGetValue(actor, out Pull pull)) pulls[actor] = pull = new Pull();
            if (pull.obj != o) Plugin.Log.LogInfo($"[SelteRel][GEIST] Actor {actor} zieht '{o.name}'");
            pull.obj = o;
            pull.local = local;
            pull.target = target;
            // A pull lasts 0.3 seconds past its latest update.
            pull.until = Time.time + 0.3f;
        }

        private void FixedUpdate()
        {
            // Applies every active pull each physics step. Expired or destroyed entries are
            // collected and removed after the loop, since the dictionary can't change during
            // enumeration.
            if (pulls.Count == 0) return;
            List<int> done = null;
            foreach (KeyValuePair<int, Pull> entry in pulls)
            {
                Pull pull = entry.Value;
                if (pull.obj == null || Time.time > pull.until)
                {
                    (done ??= new List<int>()).Add(entry.Key);
                    continue;
                }
                Rigidbody rb = pull.obj.rb;
                // Objects without a rigidbody are skipped but stay until their pull expires.
                if (rb == null) continue;

                PhysGrabHinge hinge = pull.obj.GetComponent<PhysGrabHinge>();
                // An unbroken hinge is opened through its private OpenImpulse if closed. It also
                // gets at least 0.2 seconds of close delay and stops closing, which keeps doors
                // open while pulled.
                bool isHinge = hinge != null && !Acc.Get<bool>(hinge, "broken", false);
                if (isHinge)
                {
                    // Türen aufspringen lassen und am Zufallen hindern
                    if (Acc.Get<bool>(hinge, "closed", false))
                        AccessTools.Method(typeof(PhysGrabHinge), "OpenImpulse").Invoke(hinge, null);
                    Acc.Set(hinge, "closeDisableTimer", Mathf.Max(0.2f, Acc.Get<float>(hinge, "closeDisableTimer", 0f)));
                    Acc.Set(hinge, "closing", false);
                }
                // Kinematic bodies get no force; the hinge handling above still applies to them.
                if (rb.isKinematic) continue;

                rb.WakeUp();
                Vector3 grip = pull.obj.transform.TransformPoint(pull.local);
                // Target speed is 6 per meter of offset, capped at 3 m/s: a grip 0.2 m away asks
                // for 1.2 m/s, and 1 m or more asks for 3 m/s.
                Vector3 wanted = Vector3.ClampMagnitude((pull.target - grip) * 6f, 3f);
                if (isHinge)
                {
                    // Hinges get a force at the grip point toward the target velocity, with error
                    // × 8 capped at 20 and scaled by mass, so they swing about their joint.
                    rb.AddForceAtPosition(Vector3.ClampMagnitude((wanted - rb.GetPointVelocity(grip)) * 8f, 20f) * rb.mass,
                        grip, ForceMode.Force);
                }
                else
                {
                    // Loose objects get an acceleration toward the target velocity, with error ×
                    // 10 capped at 25. Gravity is subtracted so they float, and their spin is
                    // damped by 10 percent each step.
                    rb.AddForce(Vector3.ClampMagnitude((wanted - rb.linearVelocity) * 10f, 25f) - Physics.gravity,
                        ForceMode.Acceleration);
                    rb.angularVelocity *= 0.9f;
                }
            }
            if (done != null)
                foreach (int actor in done) pulls.Remove(actor);
        }

        private void TryFlicker()
        {
            // Needs half the bar and a room with at least one light; energy is only spent once
            // both checks pass.
            if (energy < FlickerCost) return;
            RoomVolume room = RoomAt(pos);
            if (room == null || room.Module.GetComponentsInChildren<Light>().Length == 0) return;
            energy -= FlickerCost;
            // In a room the event goes reliably to all clients, the sender included through
            // Photon's local echo, so the sender flickers from OnEvent. Offline it flickers
            // directly.
            if (PhotonNetwork.InRoom)
            {
                PhotonNetwork.RaiseEvent(EventFlicker, new object[] { pos.x, pos.y, pos.z },
                    new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
                return;
            }
            StartFlicker(pos);
        }

        private void StartFlicker(Vector3 at)
        {
            RoomVolume room = RoomAt(at);
            if (room == null) return;
            // The first flicker in a module records base intensities. A lamp with a PropLight that
            // is not turned off uses its originalIntensity; any other lamp uses its current
            // intensity.
            if (!flickers.TryGetValue(room.Module, out Flicker flicker))
            {
                flicker = new Flicker { lights = room.Module.GetComponentsInChildren<Light>() };
                flicker.normal = new float[flicker.lights.Length];
                for (int i = 0; i < flicker.lights.Length; i++)
                {
                    PropLight prop = flicker.lights[i].GetComponent<PropLight>();
                    flicker.normal[i] = prop != null && !Acc.Get<bool>(prop, "turnedOff", false)
                        ? Acc.Get<float>(prop, "originalIntensity", flicker.lights[i].intensity)
                        : flicker.lights[i].intensity;
                }
                flickers[room.Module] = flicker;
            }
            // A repeat flicker only extends the end time, so base values are never captured
            // mid-flicker; the flicker lasts at least 1 second.
            flicker.until = Time.time + Mathf.Max(1f, Plugin.GhostFlickerSeconds.Value);

            Sound sound = LightManager.instance != null ? LightManager.instance.lampFlickerSound : null;
            if (sound != null)
            {
                // The flicker sound plays at up to three of the room's lamps.
                for (int i = 0; i < flicker.lights.Length && i < 3; i++)
                    if (flicker.lights[i] != null)
                        sound.Play(flicker.lights[i].transform.position, 1f, 1f, 1f, 1f);
            }
            Plugin.Log.LogInfo($"[SelteRel][GEIST] Flackern in '{room.Module.name}' ({flicker.lights.Length} Lampen)");
        }

        /// <summary>
        /// Runs every LateUpdate. Each lamp follows Perlin noise over time with its own offset:
        /// below 0.45 it drops to 5 percent, otherwise it goes to 115 percent. For example, a base
        /// of 2 becomes 0.1 or 2.3. When the time is up or the module is gone, base values are
        /// restored and the entry is removed.
        /// </summary>
        private void TickFlicker()
        {
            if (flickers.Count == 0) return;
            List<Module> done = null;
            foreach (KeyValuePair<Module, Flicker> entry in flickers)
            {
                Flicker flicker = entry.Value;
                bool over = entry.Key == null || Time.time > flicker.until;
                for (int i = 0; i < flicker.lights.Length; i++)
                {
                    if (flicker.lights[i] == null) continue;
                    float noise = Mathf.PerlinNoise(Time.time * 14f, i * 5.1f);
                    flicker.lights[i].intensity = over ? flicker.normal[i] : flicker.normal[i] * (noise < 0.45f ? 0.05f : 1.15f);
                }
                if (over) (done ??= new List<Module>()).Add(entry.Key);
            }
            if (done != null)
                foreach (Module module in done) flickers.Remove(module);
        }

        /// <summary>Geister hören die Lebenden nicht, außer der Boss lauscht gerade.</summary>
        private static void MuteLiving()
        {
            // While the local player is the boss and listening, living voices stay audible.
            BossState boss = BossState.Instance;
            if (boss.LocalIsBoss && boss.Listening) return;
            // Each other living player's voice is muted for 0.2 seconds; Update renews this every
            // frame.
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (p == null || p == PlayerAvatar.instance || Acc.Get<bool>(p, "isDisabled", false)) continue;
                PlayerVoiceChat voice = Acc.Get<PlayerVoiceChat>(p, "voiceChat", null);
                if (voice != null) voice.OverrideVolumeMute(0.2f);
            }
        }

        private void SendGhost()
        {
            // While active it sends at most every 0.1 seconds, unreliably. A change of the active
            // flag goes out at once and reliably, and an inactive state is not repeated. It sends
            // pos, not the smoothed view, and the six values match OnEvent's length check.
            if (!PhotonNetwork.InRoom) return;
            bool active = flying;
            sendTimer -= Time.unscaledDeltaTime;
            if (active == sentActive && (!active || sendTimer > 0f)) return;
            sendTimer = 0.1f;
            bool changed = active != sentActive;
            sentActive = active;
            PhotonNetwork.RaiseEvent(EventGhost, new object[] { active, pos.x, pos.y, pos.z, yaw, pitch },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                changed ? SendOptions.SendReliable : SendOptions.SendUnreliable);
        }

        private void ClearOthers()
        {
            // Only the shade objects are destroyed; entries leave on timeout or on an inactive
            // event.
            foreach (Other other in others.Values)
                if (other.go != null) Destroy(other.go);
        }

        /// <summary>Andere Geister: nur für Geister sichtbar, ihre Stimme kommt von ihrem Schemen.</summary>
        private void TickOthers()
        {
            // Runs every LateUpdate for remote ghosts and decides whether each one is shown or
            // dropped.
            if (others.Count == 0) return;
            bool seeing = Spirit;
            List<int> gone = null;
            foreach (KeyValuePair<int, Other> entry in others)
            {
                Other other = entry.Value;
                PlayerAvatar avatar = SoulPlayers.AvatarOf(entry.Key);
                // An entry is dropped after 1.5 seconds without an update or once its avatar is
                // gone.
                if (Time.unscaledTime - other.seen > 1.5f || avatar == null)
                {
                    if (other.go != null) Destroy(other.go);
                    (gone ??= new List<int>()).Add(entry.Key);
                    continue;
                }
                // The shown position eases toward the latest one; at 60 frames per second it
                // closes about 20 percent of the gap each frame.
                other.shown = Vector3.Lerp(other.shown, other.pos, Time.unscaledDeltaTime * 12f);
                // Shades exist only while the local player is a ghost; the living see and hear
                // nothing of them.
                if (!seeing)
                {
                    if (other.go != null) Destroy(other.go);
                    continue;
                }
                if (other.go == null)
                {
                    other.go = MakeShade();
                    GhostShade ghostShade = other.go.GetComponent<GhostShade>();
                    if (ghostShade != null) ghostShade.seed = entry.Key;
                }
                // Each shade bobs 4 cm, with a phase offset by its actor number so they don't move
                // in step.
                other.go.transform.SetPositionAndRotation(
                    other.shown + Vector3.up * (Mathf.Sin(Time.time * 2f + entry.Key) * 0.04f),
                    Quaternion.Euler(0f, other.yaw, 0f));

                PlayerVoiceChat voice = Acc.Get<PlayerVoiceChat>(avatar, "voiceChat", null);
                if (voice == null) continue;
                // The ghost's voice and text-to-speech sources are moved to the shade and made
                // fully 3D, so the voice comes from the shade.
                voice.transform.position = other.shown;
                AudioSource source = Acc.Get<AudioSource>(voice, "audioSource", null);
                if (source != null) source.spatialBlend = 1f;
                AudioSource ttsSource = Acc.Get<AudioSource>(voice, "ttsAudioSource", null);
                if (ttsSource != null) ttsSource.spatialBlend = 1f;
            }
            if (gone != null)
                foreach (int actor in gone) others.Remove(actor);
        }

        private static GameObject MakeShade()
        {
            // The figure mesh is baked once and cached. If baking fails or the shader is missing,
            // a primitive shade is built instead.
            if (shadeMesh == null) shadeMesh = BuildShadeMesh();
            if (shadeMesh == null || !EnsureShadeMaterials()) return MakePrimitiveShade();

            GameObject go = new GameObject("SelteRel_Geist");
            Mesh mesh = Instantiate(shadeMesh);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = new[] { shadeDepth, shadeGlow };
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Each shade gets its own mesh copy, handed to GhostShade; the first material draws
            // depth and the second the glow.
            go.AddComponent<GhostShade>().Init(mesh);

            GameObject glow = new GameObject("Schein");
            glow.transform.SetParent(go.transform, false);
            // A soft light without shadows hangs 0.5 m below the head, which sits at the origin.
            glow.transform.localPosition = new Vector3(0f, -0.5f, 0f);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.55f, 0.78f, 1f);
            light.range = 2.6f;
            light.intensity = 0.55f;
            light.shadows = LightShadows.None;
            return go;
        }

        /// <summary>Zwei Durchgänge: erst nur Tiefe schreiben, dann additiv leuchten.</summary>
        private static bool EnsureShadeMaterials()
        {
            // Both materials come from the same built-in shader and are set up through its blend,
            // depth-write, cull and depth-test properties. Queue 3000 draws depth first and queue
            // 3001 draws the glow after it; only the first writes depth.
            if (shadeDepth != null && shadeGlow != null) return true;
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null) return false;

            shadeDepth = new Material(shader) { renderQueue = 3000, hideFlags = HideFlags.DontSave };
            shadeDepth.SetInt("_SrcBlend", 0);
            shadeDepth.SetInt("_DstBlend", 1);
            shadeDepth.SetInt("_ZWrite", 1);
            shadeDepth.SetInt("_Cull", 2);
            shadeDepth.SetInt("_ZTest", 4);

            shadeGlow = new Material(shader) { renderQueue = 3001, hideFlags = HideFlags.DontSave, color = Color.white };
            shadeGlow.SetInt("_SrcBlend", 5);
            shadeGlow.SetInt("_DstBlend", 1);
            shadeGlow.SetInt("_ZWrite", 0);
            shadeGlow.SetInt("_Cull", 2);
            shadeGlow.SetInt("_ZTest", 4);
            return true;
        }

        /// <summary>Backt die Spielerfigur zu einem Netz, Kopf oben am Ursprung. Lebende Figuren werden bevorzugt.</summary>
        private static Mesh BuildShadeMesh()
        {
            // The first valid avatar becomes the source, and is replaced by a living one if the
            // current pick is disabled.
            PlayerAvatar source = null;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (p == null || p.playerAvatarVisuals == null || p.playerAvatarVisuals.meshParent == null) continue;
                if (source == null || !Acc.Get<bool>(p, "isDisabled", false) && Acc.Get<bool>(source, "isDisabled", false))
                    source = p;
            }
            if (source == null) return null;

            Transform root = source.playerAvatarVisuals.meshParent.transform;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return null;

            // Removes only the root's position and yaw, so the baked figure stands upright in its
            // own frame.
            Matrix4x4 toLocal = Matrix4x4.TRS(root.position, Quaternion.Euler(0f, root.eulerAngles.y, 0f), Vector3.one).inverse;
            Bounds bounds = default;
            bool hasBounds = false;
            List<KeyValuePair<Mesh, Matrix4x4>> parts = new List<KeyValuePair<Mesh, Matrix4x4>>();
            foreach (Renderer r in renderers)
            {
                Mesh mesh;
                Matrix4x4 world;
                if (r is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
                {
                    mesh = new Mesh();
                    // Skinned parts are baked with scale applied, so their matrix leaves scale
                    // out.
                    skinned.BakeMesh(mesh, true);
                    world = Matrix4x4.TRS(skinned.transform.position, skinned.transform.rotation, Vector3.one);
                }
                else
                {
                    if (!(r is MeshRenderer)) continue;
                    MeshFilter filter = r.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null) continue;
                    mesh = filter.sharedMesh;
                    world = r.transform.localToWorldMatrix;
                }
                // Meshes with no readable data or no vertices are skipped.
                if (!mesh.isReadable || mesh.vertexCount == 0) continue;

                Matrix4x4 local = toLocal * world;
                parts.Add(new KeyValuePair<Mesh, Matrix4x4>(mesh, local));
                // Each part's bounds come from its transformed mesh corners and are merged into
                // one box.
                Bounds partBounds = GeometryUtility.CalculateBounds(new[] { mesh.bounds.min, mesh.bounds.max }, local);
                if (!hasBounds)
                {
                    bounds = partBounds;
                    hasBounds = true;
                }
                else bounds.Encapsulate(partBounds);
            }
            if (!hasBounds) return null;

            // Centers the figure horizontally and puts its top 0.22 m above the origin.
            Matrix4x4 shift = Matrix4x4.Translate(new Vector3(-bounds.center.x, -(bounds.max.y - 0.22f), -bounds.center.z));
            List<CombineInstance> combine = new List<CombineInstance>();
            int vertices = 0;
            foreach (KeyValuePair<Mesh, Matrix4x4> part in parts)
            {
                // Each submesh becomes its own combine entry, and all are merged into a single
                // submesh.
                for (int sub = 0; sub < Mathf.Max(1, part.Key.subMeshCount); sub++)
                {
                    combine.Add(new CombineInstance { mesh = part.Key, subMeshIndex = sub, transform = shift * part.Value });
                    vertices += part.Key.vertexCount;
                }
            }

            Mesh result = new Mesh { name = "SelteRel_GeistMesh" };
            // 16-bit indices reach only 65535, so larger totals switch to 32-bit. The count adds
            // vertices once per submesh, so it can only overestimate.
            if (vertices > 65000) result.indexFormat = IndexFormat.UInt32;
            result.CombineMeshes(combine.ToArray(), true, true);
            // Normals are recalculated only if the combined mesh lacks a full set.
            if (result.normals == null || result.normals.Length != result.vertexCount) result.RecalculateNormals();
            result.RecalculateBounds();
            Plugin.Log.LogInfo(string.Format("[SelteRel][GHOST] Schemen aus Figur von {0}: {1} Teile, {2} Punkte, Höhe {3:0.00} m",
                Acc.Get<string>(source, "playerName", "?"), parts.Count, result.vertexCount, bounds.size.y));
            return result;
        }

        /// <summary>Ersatz-Schemen aus einfachen Körpern, falls keine Figur gebacken werden kann.</summary>
        private static GameObject MakePrimitiveShade()
        {
            // The materials are created once: a translucent body tone and a dark eye tone.
            if (shade == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                shade = new Material(shader) { color = new Color(0.75f, 0.88f, 1f, 0.2f) };
                eye = new Material(shader) { color = new Color(0.02f, 0.03f, 0.06f, 0.7f) };
            }
            GameObject go = new GameObject("SelteRel_Geist");
            // Head sphere at the origin, capsule body and lower sphere below, and two flat eye
            // spheres on the +z front.
            Part(go, PrimitiveType.Sphere, new Vector3(0f, 0f, 0f), new Vector3(0.38f, 0.38f, 0.38f), shade);
            Part(go, PrimitiveType.Capsule, new Vector3(0f, -0.42f, 0f), new Vector3(0.34f, 0.3f, 0.34f), shade);
            Part(go, PrimitiveType.Sphere, new Vector3(0f, -0.72f, -0.03f), new Vector3(0.2f, 0.24f, 0.2f), shade);
            Part(go, PrimitiveType.Sphere, new Vector3(-0.07f, 0.03f, 0.175f), new Vector3(0.06f, 0.085f, 0.03f), eye);
            Part(go, PrimitiveType.Sphere, new Vector3(0.07f, 0.03f, 0.175f), new Vector3(0.06f, 0.085f, 0.03f), eye);
            return go;
        }

        private static void Part(GameObject parent, PrimitiveType type, Vector3 at, Vector3 scale, Material mat)
        {
            // Colliders are disabled first, because Destroy takes effect only at the end of the
            // frame. Shades never block physics or rays.
            GameObject go = GameObject.CreatePrimitive(type);
            Collider collider = go.GetComponent<Collider>();
            collider.enabled = false;
            Destroy(collider);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = at;
            go.transform.localScale = scale;
            Renderer renderer = go.GetComponent<Renderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Handles three event codes, each only with the expected payload length.
        /// </summary>
        public void OnEvent(EventData e)
        {
            // An inactive ghost event removes that sender's entry and shade. An active one creates
            // the entry on first sight, with the shown position at the received point so it
            // doesn't slide in, then updates it.
            if (e.Code == EventGhost && e.CustomData is object[] ghost && ghost.Length == 6)
            {
                if (!(bool)ghost[0])
                {
                    if (others.TryGetValue(e.Sender, out Other leaving))
                    {
                        if (leaving.go != null) Destroy(leaving.go);
                        others.Remove(e.Sender);
                    }
                    return;
                }
                Vector3 at = new Vector3((float)ghost[1], (float)ghost[2], (float)ghost[3]);
                if (!others.TryGetValue(e.Sender, out Other other))
                    others[e.Sender] = other = new Other { shown = at };
                other.pos = at;
                other.yaw = (float)ghost[4];
                other.pitch = (float)ghost[5];
                other.seen = Time.unscaledTime;
                return;
            }

            // Only the master client applies grabs. The sender must be a disabled avatar unless
            // test mode is on.
            if (e.Code == EventGhostGrab && e.CustomData is object[] grab && grab.Length == 7 && PhotonNetwork.IsMasterClient)
            {
                PhotonView view = PhotonView.Find((int)grab[0]);
                PhysGrabObject obj = view != null ? view.GetComponent<PhysGrabObject>() : null;
                PlayerAvatar sender = SoulPlayers.AvatarOf(e.Sender);
                // Nur Tote dürfen ziehen, im Testmodus auch Lebende
                if (obj == null || sender == null || !Plugin.TestMode && !Acc.Get<bool>(sender, "isDisabled", false)) return;
                HostPull(e.Sender, obj,
                    new Vector3((float)grab[1], (float)grab[2], (float)grab[3]),
                    new Vector3((float)grab[4], (float)grab[5], (float)grab[6]));
                return;
            }

            // Flicker events reach all clients, the sender included, so each plays the flicker
            // locally.
            if (e.Code == EventFlicker && e.CustomData is object[] flicker && flicker.Length == 3)
                StartFlicker(new Vector3((float)flicker[0], (float)flicker[1], (float)flicker[2]));
        }

        /// <summary>
        /// One host-side pull per actor: the object, grip point in local space, world target, and
        /// expiry time.
        /// </summary>
        private class Pull
        {
            public PhysGrabObject obj;
            public Vector3 local;
            public Vector3 target;
            public float until;
        }

        /// <summary>
        /// Lamps of one room module with their base intensities and the time the flicker ends.
        /// </summary>
        private class Flicker
        {
            public Light[] lights;
            public float[] normal;
            public float until;
        }

        /// <summary>
        /// Remote ghost state: latest position, the eased shown position, last update time on the
        /// unscaled clock, and the shade object, if any.
        /// </summary>
        private class Other
        {
            public Vector3 pos;
            public Vector3 shown;
            public float yaw;
            public float pitch;
            public float seen;
            public GameObject go;
        }
    }
}
