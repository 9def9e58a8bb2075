// Stand-in for the game's own assembly: the characters (Character, Humanoid, Player), the local
// player's input (PlayerController) and the camera (GameCamera).
//
// The flow each frame is the game's: the camera decides whether the cursor is captured
// (GameCamera.UpdateMouseCapture); the controller reads the movement buttons through ZInput when
// the player may take input (PlayerController.TakeInput / InInventoryEtc) and hands them to the
// player; every character moves in Character.CustomFixedUpdate; the local player reads its own
// buttons (Player.TakeInput), keeps its placement ghost up to date
// (Player.UpdatePlacementGhost) and places the selected piece on a click (Player.PlacePiece).
// The methods the plug-in patches are kept out of line so the patches are always reached.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>Anything that lives, moves and can sit at an attach point.</summary>
public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = string.Empty;
    // Full health.
    public float m_health = 100f;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;

    protected ZNetView m_nview;
    // The wanted walking direction in world space, and whether running.
    protected Vector3 m_moveDir;
    protected bool m_run;
    // Velocity set from outside (pushes); decays when movement stops.
    protected Vector3 m_currentVel;

    private float m_hp;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hp = m_health;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    // The owner moves the character; everyone else would follow its ZDO.
    private void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>One physics step: a seated character stays on its seat, anyone else walks.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        if (IsDead())
        {
            return;
        }
        if (IsAttached())
        {
            UpdateAttached();
            return;
        }
        Vector3 move = m_moveDir.sqrMagnitude > 1f ? m_moveDir.normalized : m_moveDir;
        Vector3 velocity = move * (m_run ? m_runSpeed : m_walkSpeed) + m_currentVel;
        if (velocity != Vector3.zero)
        {
            transform.position += velocity * dt;
            if (move.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(new Vector3(move.x, 0f, move.z).normalized, Vector3.up);
            }
        }
        m_currentVel *= Mathf.Clamp01(1f - dt * 4f);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().SetPosition(transform.position);
            m_nview.GetZDO().SetRotation(transform.rotation);
        }
    }

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    /// <summary>Stops all motion now: no walking wish and no leftover velocity.</summary>
    public void StopMovement()
    {
        m_moveDir = Vector3.zero;
        m_currentVel = Vector3.zero;
    }

    public bool IsDead()
    {
        return m_hp <= 0f;
    }

    public Vector3 GetEyePoint()
    {
        return transform.position + Vector3.up * 1.6f;
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    // Keeps an attached character on its attach point; the player overrides it.
    protected virtual void UpdateAttached()
    {
    }
}

/// <summary>A character that carries an inventory.</summary>
public class Humanoid : Character
{
    private Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }
}

/// <summary>
/// A player. Only the local player (m_localPlayer) reads input; its ID (GetPlayerID) is its
/// own, not the network peer's uid.
/// </summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    // How far the use key reaches, measured to the object's origin (big pieces reach further
    // than their surface).
    private const float InteractRange = 10f;

    private long m_playerID;
    private string m_playerName = string.Empty;
    private bool m_noPlacementCost;

    // Build mode: the tool's table while a build tool is held, the piece picked from it, and the
    // pieces this player may pick (known ones, or all with the no-cost cheat).
    private PieceTable m_buildPieces;
    private Piece m_selectedPiece;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly List<Piece> m_availablePieces = new List<Piece>();

    // The preview of the selected piece, where the player aims to put it. The plug-in reads it by
    // name through a field ref.
    private GameObject m_placementGhost;
    private GameObject m_ghostSource;
    private Vector3 m_placementPoint;
    private Quaternion m_placementRotation = Quaternion.identity;
    private bool m_placeRequested;

    // Sitting.
    private bool m_attached;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private string m_attachAnimation = string.Empty;
    private bool m_attachedToShip;
    private GameObject m_attachColliderRoot;

    private GameObject m_hovering;

    /// <summary>Stand-in only: every message shown to this player, oldest first (localized).</summary>
    public readonly List<string> m_messages = new List<string>();

    /// <summary>Stand-in only: what the last successful PlacePiece put into the world.</summary>
    public GameObject m_lastPlaced;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_placementPoint = transform.position + transform.forward * 2f;
        m_placementRotation = transform.rotation;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        DestroyGhost();
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    // ---- the players ----------------------------------------------------------

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    /// <summary>The nearest player within maxRange of point, or null.</summary>
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDist = maxRange;
        for (int i = 0; i < s_players.Count; i++)
        {
            Player p = s_players[i];
            if (p == null)
            {
                continue;
            }
            float d = Vector3.Distance(p.transform.position, point);
            if (d <= bestDist)
            {
                bestDist = d;
                best = p;
            }
        }
        return best;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    /// <summary>Stand-in only: sets who this player is; the ID is also written to its ZDO.</summary>
    public void SetPlayerID(long playerID, string playerName)
    {
        m_playerID = playerID;
        m_playerName = playerName ?? string.Empty;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("playerID", playerID);
            m_nview.GetZDO().Set("playerName", m_playerName);
        }
    }

    // ---- messages -------------------------------------------------------------

    /// <summary>
    /// Tells the player something. The local player's HUD shows it; every message is also kept in
    /// m_messages. With showInChat the line goes to the chat as well.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showInChat = false)
    {
        string text = Localization.instance.Localize(msg ?? string.Empty);
        m_messages.Add(text);
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
        if (showInChat && Chat.instance != null)
        {
            Chat.instance.AddString(msg);
        }
    }

    /// <summary>Stand-in only: the last message this player was shown, or null.</summary>
    public string LastMessage()
    {
        return m_messages.Count > 0 ? m_messages[m_messages.Count - 1] : null;
    }

    // ---- cheats ---------------------------------------------------------------

    public bool NoCostCheat()
    {
        return m_noPlacementCost;
    }

    /// <summary>Stand-in only: turns the no-cost cheat on or off.</summary>
    public void SetNoCostCheat(bool on)
    {
        m_noPlacementCost = on;
        UpdateAvailablePiecesList();
    }

    // ---- sitting --------------------------------------------------------------

    public override bool IsAttached()
    {
        return m_attached;
    }

    public Transform GetAttachPoint()
    {
        return m_attachPoint;
    }

    /// <summary>
    /// Sits the player at attachPoint until AttachStop. colliderRoot is what the player rides
    /// with; detachOffset is where, in the attach point's frame, the player stands up. No camera
    /// override is made, so cameraPos is only accepted.
    /// </summary>
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed,
        bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos)
    {
        if (m_attached || attachPoint == null)
        {
            return;
        }
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation ?? string.Empty;
        m_attachedToShip = onShip;
        m_attachColliderRoot = colliderRoot;
        StopMovement();
        transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }

    /// <summary>Stands the player up at the detach offset from the attach point.</summary>
    public void AttachStop()
    {
        if (!m_attached)
        {
            return;
        }
        if (m_attachPoint != null)
        {
            transform.position = m_attachPoint.position + m_attachPoint.rotation * m_detachOffset;
        }
        m_attached = false;
        m_attachPoint = null;
        m_attachAnimation = string.Empty;
        m_attachedToShip = false;
        m_attachColliderRoot = null;
    }

    // Riding along: the seat may move (a ship flying), and the player goes with it.
    protected override void UpdateAttached()
    {
        if (m_attachPoint == null)
        {
            AttachStop();
            return;
        }
        transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
    }

    /// <summary>
    /// What the controller asks for this step. Seated, a jump or a move stands the player up;
    /// otherwise the local move direction is turned to world space.
    /// </summary>
    public void SetControls(Vector3 movedir, bool jump, bool run)
    {
        if (m_attached)
        {
            m_moveDir = Vector3.zero;
            if (jump || movedir.sqrMagnitude > 0.01f)
            {
                AttachStop();
            }
            return;
        }
        m_moveDir = transform.rotation * movedir;
        m_run = run;
    }

    // ---- input ----------------------------------------------------------------

    // The local player acts on its buttons only while no screen has the keyboard. Patched by the
    // plug-in, so kept out of line.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        bool screens = (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible()
            || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen();
        return !screens && !IsDead();
    }

    private void Update()
    {
        if (this != m_localPlayer)
        {
            return;
        }
        bool takeInput = TakeInput();
        UpdatePlacement(takeInput, Time.deltaTime);
        UpdateInteraction(takeInput);
    }

    // The use key acts on what the player looks at (set by SetHoverObject in the stand-in).
    private void UpdateInteraction(bool takeInput)
    {
        if (!takeInput || InPlaceMode() || m_hovering == null)
        {
            return;
        }
        if (ZInput.GetButtonDown("Use"))
        {
            Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
        }
    }

    /// <summary>Stand-in only: what the crosshair rests on (the game finds it by a ray).</summary>
    public void SetHoverObject(GameObject go)
    {
        m_hovering = go;
    }

    /// <summary>Uses the Interactable on go (or its parents) when it is within reach.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead())
        {
            return false;
        }
        if (Vector3.Distance(go.transform.position, transform.position) > InteractRange)
        {
            return false;
        }
        foreach (MonoBehaviour b in go.GetComponentsInParent<MonoBehaviour>())
        {
            Interactable target = b as Interactable;
            if (target != null)
            {
                return target.Interact(this, hold, alt);
            }
        }
        return false;
    }

    // ---- building -------------------------------------------------------------

    public bool InPlaceMode()
    {
        return m_buildPieces != null;
    }

    public Piece GetSelectedPiece()
    {
        return InPlaceMode() ? m_selectedPiece : null;
    }

    /// <summary>Learns a piece (by its name), so it shows in the build menu after the next refresh.</summary>
    public void AddKnownPiece(Piece piece)
    {
        if (piece == null || !m_knownRecipes.Add(piece.m_name))
        {
            return;
        }
        if (this == m_localPlayer)
        {
            Message(MessageHud.MessageType.TopLeft, "$msg_newpiece: " + piece.m_name, 0, piece.m_icon);
        }
    }

    // Rebuilds the pieces the held tool offers: enabled ones this player knows, or every enabled
    // one with the no-cost cheat.
    private void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        if (m_buildPieces == null || m_buildPieces.m_pieces == null)
        {
            return;
        }
        foreach (GameObject prefab in m_buildPieces.m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled)
            {
                continue;
            }
            if (m_noPlacementCost || m_knownRecipes.Contains(piece.m_name))
            {
                m_availablePieces.Add(piece);
            }
        }
        if (m_selectedPiece != null && !m_availablePieces.Contains(m_selectedPiece))
        {
            m_selectedPiece = null;
        }
    }

    /// <summary>
    /// Stand-in only: takes up the first build tool in the inventory whose table holds this piece
    /// (as equipping the Hammer does) and picks the piece from its menu. False when no tool in
    /// the inventory offers it, or the player does not know it yet.
    /// </summary>
    public bool SetSelectedPiece(Piece piece)
    {
        if (piece == null)
        {
            return false;
        }
        ItemDrop.ItemData tool = FindBuildTool(piece.gameObject);
        if (tool == null)
        {
            return false;
        }
        EquipBuildTool(tool);
        if (!m_availablePieces.Contains(piece))
        {
            return false;
        }
        m_selectedPiece = piece;
        return true;
    }

    /// <summary>Stand-in only: puts the build tool away; the ghost goes with the next update.</summary>
    public void ExitPlaceMode()
    {
        foreach (ItemDrop.ItemData item in GetInventory().GetAllItems())
        {
            if (item.m_shared != null && item.m_shared.m_buildPieces != null)
            {
                item.m_equipped = false;
            }
        }
        m_buildPieces = null;
        m_selectedPiece = null;
        m_availablePieces.Clear();
    }

    /// <summary>Stand-in only: where the player aims the ghost (the game aims by a ray from the camera).</summary>
    public void SetPlacementAim(Vector3 point, Quaternion rotation)
    {
        m_placementPoint = point;
        m_placementRotation = rotation;
    }

    /// <summary>Stand-in only: a place click, taken on the next update while in build mode.</summary>
    public void RequestPlace()
    {
        m_placeRequested = true;
    }

    private ItemDrop.ItemData FindBuildTool(GameObject piecePrefab)
    {
        foreach (ItemDrop.ItemData item in GetInventory().GetAllItems())
        {
            PieceTable table = item.m_shared != null ? item.m_shared.m_buildPieces : null;
            if (table != null && table.m_pieces != null && table.m_pieces.Contains(piecePrefab))
            {
                return item;
            }
        }
        return null;
    }

    private void EquipBuildTool(ItemDrop.ItemData tool)
    {
        foreach (ItemDrop.ItemData item in GetInventory().GetAllItems())
        {
            if (item.m_shared != null && item.m_shared.m_buildPieces != null)
            {
                item.m_equipped = item == tool;
            }
        }
        if (m_buildPieces != tool.m_shared.m_buildPieces)
        {
            m_selectedPiece = null;
        }
        m_buildPieces = tool.m_shared.m_buildPieces;
        UpdateAvailablePiecesList();
    }

    // Each frame in build mode: the ghost follows the aim, and a click (the Attack button, or a
    // stand-in place request) places the selected piece where the ghost stands.
    private void UpdatePlacement(bool takeInput, float dt)
    {
        bool requested = m_placeRequested;
        m_placeRequested = false;
        if (InPlaceMode() && !HasBuildTool())
        {
            ExitPlaceMode();
        }
        UpdatePlacementGhost(false);
        if (!takeInput || !InPlaceMode())
        {
            return;
        }
        if (!requested && !ZInput.GetButtonDown("Attack"))
        {
            return;
        }
        if (m_placementGhost == null || m_selectedPiece == null)
        {
            return;
        }
        Transform ghost = m_placementGhost.transform;
        PlacePiece(m_selectedPiece, ghost.position, ghost.rotation);
    }

    // A build tool dropped or lost ends build mode.
    private bool HasBuildTool()
    {
        foreach (ItemDrop.ItemData item in GetInventory().GetAllItems())
        {
            if (item.m_equipped && item.m_shared != null && item.m_shared.m_buildPieces == m_buildPieces)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Keeps m_placementGhost, a copy of the selected piece on the "ghost" layer with no ZDO of
    /// its own, at the aim point; removes it outside build mode. Guard stones do not exist in the
    /// stand-in world, so flashGuardStone has nothing to flash.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = GetSelectedPiece();
        if (selected == null)
        {
            DestroyGhost();
            return;
        }
        if (m_placementGhost == null || m_ghostSource != selected.gameObject)
        {
            DestroyGhost();
            m_placementGhost = MakeGhost(selected.gameObject);
            m_ghostSource = selected.gameObject;
        }
        m_placementGhost.transform.SetPositionAndRotation(m_placementPoint, m_placementRotation);
        if (!m_placementGhost.activeSelf)
        {
            m_placementGhost.SetActive(true);
        }
        // The player's own verdict each frame; a patch may still mark it afterwards.
        Piece ghostPiece = m_placementGhost.GetComponent<Piece>();
        if (ghostPiece != null)
        {
            ghostPiece.SetInvalidPlacementHeightlight(!HaveRequirements(selected));
        }
    }

    private GameObject MakeGhost(GameObject prefab)
    {
        // With no world directory for the copy to join, its ZNetView wakes without a ZDO, so the
        // preview never enters the world.
        ZDOMan world = ZDOMan.instance;
        ZDOMan.instance = null;
        GameObject ghost;
        try
        {
            ghost = Object.Instantiate(prefab, m_placementPoint, m_placementRotation);
        }
        finally
        {
            ZDOMan.instance = world;
        }
        ghost.name = prefab.name;
        int layer = LayerMask.NameToLayer("ghost");
        if (layer >= 0)
        {
            foreach (Transform t in ghost.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }
        }
        // A preview is not solid: no ray or overlap finds it.
        foreach (Collider c in ghost.GetComponentsInChildren<Collider>(true))
        {
            c.enabled = false;
        }
        return ghost;
    }

    private void DestroyGhost()
    {
        if (m_placementGhost != null)
        {
            Object.Destroy(m_placementGhost);
        }
        m_placementGhost = null;
        m_ghostSource = null;
    }

    /// <summary>Whether the inventory holds every material the piece costs (always, with the cheat).</summary>
    public bool HaveRequirements(Piece piece)
    {
        if (piece == null)
        {
            return false;
        }
        if (m_noPlacementCost || piece.m_resources == null)
        {
            return true;
        }
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || req.m_resItem == null || req.m_amount <= 0)
            {
                continue;
            }
            ItemDrop.ItemData data = req.m_resItem.m_itemData;
            if (GetInventory().CountItems(data.m_shared.m_name, RequiredQuality(data)) < req.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    // Only a higher grade of an item (quality above 1) has to match; plain items count at any grade.
    private static int RequiredQuality(ItemDrop.ItemData data)
    {
        return data.m_quality > 1 ? data.m_quality : -1;
    }

    /// <summary>
    /// Builds the piece at pos/rot: takes its materials unless the no-cost cheat is on, makes it
    /// in the world and records this player as its creator. False when materials are missing.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (piece == null)
        {
            return false;
        }
        if (!HaveRequirements(piece))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        if (!m_noPlacementCost && piece.m_resources != null)
        {
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (req == null || req.m_resItem == null || req.m_amount <= 0)
                {
                    continue;
                }
                ItemDrop.ItemData data = req.m_resItem.m_itemData;
                GetInventory().RemoveItem(data.m_shared.m_name, req.m_amount, RequiredQuality(data));
            }
        }
        GameObject made = Object.Instantiate(piece.gameObject, pos, rot);
        Piece placed = made.GetComponent<Piece>();
        if (placed != null)
        {
            placed.SetCreator(GetPlayerID());
        }
        m_lastPlaced = made;
        return true;
    }
}

/// <summary>
/// Turns the movement buttons into the local player's controls, on the physics step, unless a
/// screen has the keyboard or the inventory-like screens are up.
/// </summary>
public class PlayerController : MonoBehaviour
{
    private Player m_character;
    private ZNetView m_nview;

    private void Awake()
    {
        m_character = GetComponent<Player>();
        m_nview = GetComponent<ZNetView>();
    }

    private void FixedUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer)
        {
            return;
        }
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        if (!TakeInput(false) || InInventoryEtc())
        {
            m_character.SetControls(Vector3.zero, false, false);
            return;
        }
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward"))
        {
            move.z += 1f;
        }
        if (ZInput.GetButton("Backward"))
        {
            move.z -= 1f;
        }
        if (ZInput.GetButton("Left"))
        {
            move.x -= 1f;
        }
        if (ZInput.GetButton("Right"))
        {
            move.x += 1f;
        }
        bool run = ZInput.GetButton("Run");
        bool jump = ZInput.GetButtonDown("Jump");
        m_character.SetControls(move.sqrMagnitude > 0f ? move.normalized : move, jump, run);
    }

    // Whether the player's controls read the keyboard and mouse: not while the chat, console,
    // a text box or the menu has them. Looking around also needs the cursor captured.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool TakeInput(bool look)
    {
        if ((Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible()
            || Menu.IsVisible())
        {
            return false;
        }
        return !look || ZCursor.LockState == CursorLockMode.Locked;
    }

    // The inventory and the big map hold the player still while they are open.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool InInventoryEtc()
    {
        return InventoryGui.IsVisible() || Minimap.IsOpen();
    }
}

/// <summary>
/// The view: follows the local player from behind, and each frame captures the cursor for
/// mouse-look unless a screen needs the pointer.
/// </summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }

    public float m_distance = 4f;
    public float m_height = 0.6f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void LateUpdate()
    {
        UpdateMouseCapture();
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        Vector3 eye = player.GetEyePoint();
        Vector3 forward = player.transform.forward;
        transform.position = eye - forward * m_distance + Vector3.up * m_height;
        transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
    }

    // The cursor is free while any screen that is worked with the pointer is up, and captured
    // otherwise. Patched by the plug-in, so kept out of line.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible()
            || Minimap.IsOpen() || (Chat.instance != null && Chat.instance.HasFocus());
        if (free)
        {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
        else
        {
            ZCursor.LockState = CursorLockMode.Locked;
            ZCursor.Hide();
        }
    }
}
