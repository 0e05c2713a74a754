// Stand-in for the game's truck types (TruckScreenText, TuckScreenLocked, TruckHealer). Not the
// game: the truck screen that types its message while a player holds it and then leaves for the
// next level, its lock overlay, and the healer the revive totem stands beside.

using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>
/// The truck screen. Held by a player (its static grab object), it starts its chat (chatActive
/// from then on) and types the message; once typed and held chatHoldSeconds more, it locks into
/// starting the truck and calls GotoNextLevel. Letting go before that clears the progress.
/// </summary>
public class TruckScreenText : MonoBehaviour
{
    public enum PlayerChatBoxState
    {
        Idle = 0,
        Typing = 1,
        LockedStartingTruck = 3,
    }

    public static TruckScreenText instance;

    public PlayerChatBoxState playerChatBoxState = PlayerChatBoxState.Idle;
    public bool chatActive;
    /// <summary>Counts down after the message is typed; the truck leaves when it runs out.</summary>
    public float chatMessageTimer;
    public int chatCharacterIndex;
    public string chatMessageString = "Vamonos!";
    public float chatHoldSeconds = 1f;
    /// <summary>Characters typed per frame.</summary>
    public int charactersPerFrame = 2;
    public TextMeshProUGUI chatMessage;
    public StaticGrabObject staticGrabObject;
    public GameObject staticGrabCollider;
    public TuckScreenLocked truckScreenLocked;
    public bool levelLeft;

    private float lastUpdateTime;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        float deltaTime = Time.time - lastUpdateTime;
        lastUpdateTime = Time.time;
        if (!SemiFunc.RunIsLevel() || levelLeft)
        {
            return;
        }
        if (truckScreenLocked != null && truckScreenLocked.locked)
        {
            return;
        }
        if (chatMessageTimer > 0f)
        {
            chatMessageTimer -= deltaTime;
        }
        HoldChat();
    }

    /// <summary>One frame of the hold: start, type, count down, leave; released, the progress clears.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HoldChat()
    {
        int holders = staticGrabObject != null ? staticGrabObject.playerGrabbing.Count : 0;
        if (holders == 0)
        {
            if (chatActive && playerChatBoxState != PlayerChatBoxState.LockedStartingTruck)
            {
                chatActive = false;
                chatMessageTimer = 0f;
                chatCharacterIndex = 0;
                playerChatBoxState = PlayerChatBoxState.Idle;
                SetText(string.Empty);
            }
            return;
        }
        if (!chatActive)
        {
            StartChat();
            return;
        }
        if (chatCharacterIndex < chatMessageString.Length)
        {
            chatCharacterIndex = Mathf.Min(chatMessageString.Length, chatCharacterIndex + charactersPerFrame);
            SetText(chatMessageString.Substring(0, chatCharacterIndex));
            if (chatCharacterIndex >= chatMessageString.Length)
            {
                chatMessageTimer = chatHoldSeconds;
            }
            return;
        }
        if (chatMessageTimer <= 0f && playerChatBoxState != PlayerChatBoxState.LockedStartingTruck)
        {
            GotoNextLevel();
        }
    }

    /// <summary>Starts typing the chat message.</summary>
    public void StartChat()
    {
        chatActive = true;
        chatCharacterIndex = 0;
        chatMessageTimer = 0f;
        playerChatBoxState = PlayerChatBoxState.Typing;
        SetText(string.Empty);
    }

    /// <summary>The truck leaves: the run moves on to the next level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GotoNextLevel()
    {
        levelLeft = true;
        playerChatBoxState = PlayerChatBoxState.LockedStartingTruck;
        if (RunManager.instance != null)
        {
            RunManager.instance.ChangeLevel(true);
        }
    }

    private void SetText(string text)
    {
        if (chatMessage != null)
        {
            chatMessage.text = text;
        }
    }
}

/// <summary>The truck screen's lock overlay (the game's own spelling of the type name).</summary>
public class TuckScreenLocked : MonoBehaviour
{
    public bool locked;
    public string lockedMessage = string.Empty;
    public TextMeshProUGUI lockedText;

    public void LockChatToggle(bool _lock, string _chatMessage, Color _lightColor, Color _darkColor)
    {
        locked = _lock;
        lockedMessage = _lock ? _chatMessage ?? string.Empty : string.Empty;
        if (lockedText != null)
        {
            lockedText.text = lockedMessage;
        }
    }
}

/// <summary>The truck's healer: heals living players standing in the truck.</summary>
public class TruckHealer : MonoBehaviour
{
    public int healPerSecond = 10;
    private float lastHealTime;

    private void Update()
    {
        if (Time.time - lastHealTime < 1f)
        {
            return;
        }
        lastHealTime = Time.time;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (!player.deadSet && player.RoomVolumeCheck != null && player.RoomVolumeCheck.inTruck)
            {
                player.playerHealth = Mathf.Min(100, player.playerHealth + healPerSecond);
            }
        }
    }
}
