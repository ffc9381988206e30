// Stand-in for the game: the player and its parts (vitals, dying, body, holding, inventory, movement), plain; only what the plug-ins and the start call.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;
using UnityEngine.InputSystem;

public partial class Player : NetworkBehaviour
{
    public static Player LocalPlayer;

    public ulong SteamID;
    public string SteamName;
    public PlayerVitals Vitals;
    public PlayerDying Dying;
    public PlayerBody Body;
    public PlayerHolding Holding;
    public PlayerInventory Inventory;
    public PlayerMovement Movement;
    public Transform CamObject;
    public Camera CurCam;
    public Quaternion CurPlayerRot = Quaternion.identity;
    public bool BlockInputs;

    public Transform Transform => transform;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient()
    {
        base.OnStartClient();
        if (!PlayerManager.Players.Contains(this))
            PlayerManager.Players.Add(this);
        if (IsOwner)
            LocalPlayer = this;
    }

    private void OnDestroy()
    {
        PlayerManager.Players.Remove(this);
        if (LocalPlayer == this)
            LocalPlayer = null;
    }
}

public partial class PlayerVitals : MonoBehaviour
{
    public const float PoisonSeconds = 10f;
    public const float FireSeconds = 5f;
    public const float HurtInterval = 1f;

    private Player _player;
    public int HP = 100;
    public int MaxHP = 100;
    public float PoisonUntil;
    public float FireUntil;
    private float _nextPoisonHurt;
    private float _nextFireHurt;

    public bool IsPoisoned => Time.time < PoisonUntil;
    public bool IsBurning => Time.time < FireUntil;
    public float PoisonPercent => Mathf.Clamp01((PoisonUntil - Time.time) / PoisonSeconds);
    public float FirePercent => Mathf.Clamp01((FireUntil - Time.time) / FireSeconds);

    internal void Setup(Player player) => _player = player;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyNewPoison()
    {
        PoisonUntil = Time.time + PoisonSeconds;
        _nextPoisonHurt = Time.time + HurtInterval;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyNewFire()
    {
        FireUntil = Time.time + FireSeconds;
        _nextFireHurt = Time.time + HurtInterval;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(int amount)
    {
        if (_player.Dying.IsDead || amount <= 0)
            return;
        HP = Mathf.Min(MaxHP, HP + amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(int amount, Vector3 position, Vector3 direction, bool fromPlayer)
    {
        if (_player.Dying.IsDead || amount <= 0)
            return;
        HP = Mathf.Max(0, HP - amount);
        if (HP == 0)
            _player.Dying.Die();
    }

    // Poison hurts 1 and fire 2 every second while they last, on the server.
    private void Update()
    {
        if (!_player || !_player.IsServerInitialized || _player.Dying.IsDead)
            return;
        if (Time.time < PoisonUntil && Time.time >= _nextPoisonHurt)
        {
            _nextPoisonHurt += HurtInterval;
            TakeDamage(1, _player.Transform.position, Vector3.zero, false);
        }
        if (Time.time < FireUntil && Time.time >= _nextFireHurt)
        {
            _nextFireHurt += HurtInterval;
            TakeDamage(2, _player.Transform.position, Vector3.zero, false);
        }
    }
}

public class PlayerDying : MonoBehaviour
{
    private Player _player;
    public bool IsDead;

    internal void Setup(Player player) => _player = player;

    public void Die()
    {
        if (IsDead)
            return;
        IsDead = true;
        _player.Vitals.HP = 0;
        _player.Vitals.PoisonUntil = 0f;
        _player.Vitals.FireUntil = 0f;
    }
}

public class PlayerBody : MonoBehaviour
{
    public Transform LowerBody;
    public bool _isOldModel;
}

public partial class PlayerHolding : MonoBehaviour
{
    private Player _player;
    private Item _heldItem;

    public Item HeldItem => _heldItem;

    internal void Setup(Player player) => _player = player;

    // Puts an item in the hands (null for none): the held item is shown, stowed ones are not.
    public void SetHeldItem(Item item)
    {
        if (_heldItem && _heldItem != item && _player.Inventory._items.ContainsValue(_heldItem))
            _heldItem.gameObject.SetActive(false);
        _heldItem = item;
        _player.Inventory.SyncedCurItem = item && _player.Inventory._items.ContainsValue(item) ? item : null;
        if (item)
            item.gameObject.SetActive(true);
    }

    // Change-skin input: the next (positive value) or previous skin of the held item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ChangeSkinInput(InputAction.CallbackContext context)
    {
        if (_player.BlockInputs || !_heldItem || _heldItem.SkinCount <= 1)
            return;
        var step = context.ReadValue<float>() > 0f ? 1 : -1;
        _heldItem.CurSkin = (byte)((_heldItem.CurSkin + step + _heldItem.SkinCount) % _heldItem.SkinCount);
    }

    // Reload input: the held weapon reloads.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReloadInput(InputAction.CallbackContext context)
    {
        if (_player.BlockInputs || !(_heldItem is Weapon weapon))
            return;
        weapon.Reloads++;
    }
}

public class PlayerInventory : MonoBehaviour
{
    public Item SyncedCurItem;
    public Dictionary<int, Item> _items = new();

    public int FreeSlot()
    {
        var slot = 0;
        while (_items.ContainsKey(slot))
            slot++;
        return slot;
    }
}

public class PlayerMovement : MonoBehaviour
{
    public const float TransitionSeconds = 0.2f;

    private Player _player;
    private float _walkSpeed = 4f;
    private float _sprintSpeed = 6f;
    private float _curMoveSpeed;
    private float _targetMoveSpeed;
    private float _moveSpeedTransitionStart;
    private float _moveSpeedTransitionPercent = 1f;
    private Vector2 _moveInput;
    private bool _sprinting;


    internal void Setup(Player player) => _player = player;

    public void SetInput(Vector2 input, bool sprint)
    {
        _moveInput = input;
        _sprinting = sprint;
    }

    private void Update()
    {
        if (!_player || !_player.IsOwner || _player.Dying.IsDead)
            return;
        UpdateMoveSpeed();
        Move();
    }

    // Picks walk or sprint speed as the target and blends the current speed towards it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMoveSpeed()
    {
        var target = _sprinting ? _sprintSpeed : _walkSpeed;
        if (!Mathf.Approximately(target, _targetMoveSpeed))
        {
            _moveSpeedTransitionStart = _curMoveSpeed;
            _targetMoveSpeed = target;
            _moveSpeedTransitionPercent = 0f;
        }
        _moveSpeedTransitionPercent = Mathf.Clamp01(_moveSpeedTransitionPercent + Time.deltaTime / TransitionSeconds);
        _curMoveSpeed = Mathf.Lerp(_moveSpeedTransitionStart, _targetMoveSpeed, _moveSpeedTransitionPercent);
    }

    // Moves the owner's body by input * speed * dt in the player's facing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Move()
    {
        var input = _moveInput.sqrMagnitude > 1f ? _moveInput.normalized : _moveInput;
        var local = new Vector3(input.x, 0f, input.y);
        _player.Transform.position += _player.CurPlayerRot * local * (_curMoveSpeed * Time.deltaTime);
    }
}

public partial class PlayerManager
{
    public static readonly List<Player> Players = new();

    public static List<Player> AlivePlayers
    {
        get
        {
            var alive = new List<Player>();
            foreach (var player in Players)
            {
                if (player && !player.Dying.IsDead)
                    alive.Add(player);
            }
            return alive;
        }
    }

    // The player whose body the transform belongs to; an item held or stowed on a player is no body part.
    public static Player GetPlayerFromBodyPart(Transform part)
    {
        for (var current = part; current; current = current.parent)
        {
            if (current.GetComponent<Item>())
                return null;
            var player = current.GetComponent<Player>();
            if (player)
                return player;
        }
        return null;
    }
}
