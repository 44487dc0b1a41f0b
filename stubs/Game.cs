// Stand-in for the host game's own types (a plain stand-in, not the game): each game method does one
// plain visible thing of its name. The private members keep the names the plug-in reaches by string.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public enum InputKey { Jump, Crouch, Sprint }

public static class SemiFunc
{
    public enum Run { Menu, Level, Shop, Lobby }

    // Which kind of level the run is in, and the keys held down.
    public static Run CurrentRun = Run.Menu;
    public static readonly HashSet<InputKey> KeysHeld = new();

    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => CurrentRun == Run.Level;
    public static bool RunIsShop() => CurrentRun == Run.Shop;
    public static bool RunIsLobby() => CurrentRun == Run.Lobby;
    public static bool InputHold(InputKey key) => KeysHeld.Contains(key);
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    private bool isSprinting;
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new();
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
}

public class HurtCollider : MonoBehaviour
{
    public bool deathPit;
}

public class ItemVehicle : MonoBehaviour
{
    // Enabled is the name the 1.0.0 Hover compares with for the same drivable state.
    public enum State { Parked, Drivable, Enabled = Drivable }

    public class VehicleSeat
    {
        public PlayerAvatar seatedPlayer;
    }

    // Battery taken by a hit, the drop in speed (m/s) from one frame to the next that makes a hard
    // hit, the forward speed a ramp adds, and how long a turn builds before it drifts.
    private const float HitLoss = 10f;
    private const float HardHit = 5f;
    private const float RampSpeed = 3f;
    private const float DriftAfter = 0.3f;

    public Rigidbody rb;
    public VehicleSeat[] seats;
    public State currentState;
    private bool isFrontGrounded;
    private bool isBackGrounded;
    private float hyperSpeedOverTime;
    private int driftBoostLevel;
    private float driftBoostProgress;
    private int driftExitPendingBoostLevel;
    private bool isDrifting;
    private float driftTimer;
    private bool driftQueuedWhileAirborne;
    private float lastSpeed;

    private void Awake() => rb = GetComponent<Rigidbody>();

    public static ItemVehicle GetVehicleForPlayer(PlayerAvatar player)
    {
        foreach (var vehicle in FindObjectsOfType<ItemVehicle>())
            foreach (var seat in vehicle.seats)
                if (player != null && seat.seatedPlayer == player) return vehicle;
        return null;
    }

    private void FixedUpdate()
    {
        PerformGroundCheck();
        if (currentState == State.Drivable && seats[0].seatedPlayer != null) hyperSpeedOverTime += Time.fixedDeltaTime;
    }

    private void Update() => UpdateImpactDetection();

    // Short casts down under the front and the back of the body.
    private void PerformGroundCheck()
    {
        Bounds body = GetComponent<Collider>().bounds;
        Vector3 front = transform.forward * (body.size.z / 2f);
        float reach = body.size.y / 2f + 0.1f;
        isFrontGrounded = Physics.Raycast(body.center + front, Vector3.down, out _, reach, ~0, QueryTriggerInteraction.Ignore);
        isBackGrounded = Physics.Raycast(body.center - front, Vector3.down, out _, reach, ~0, QueryTriggerInteraction.Ignore);
    }

    private void UpdateImpactDetection()
    {
        float speed = rb.velocity.magnitude;
        if (lastSpeed - speed > HardHit) TakeBattery();
        lastSpeed = speed;
    }

    private void ApplyEnemyHitDurabilityLoss() => TakeBattery();

    private void TakeBattery() => GetComponent<ItemBattery>().batteryLife -= HitLoss;

    private void ApplyRampBoost() => rb.AddForce(transform.forward * RampSpeed, ForceMode.VelocityChange);

    private void ApplyVehicleDrift()
    {
        driftTimer += Time.fixedDeltaTime;
        if (driftTimer > DriftAfter) isDrifting = true;
    }

    private void ApplyDriftBoost() => driftBoostLevel++;
}
