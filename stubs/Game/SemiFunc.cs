// Stand-in for the game's SemiFunc helper class and InputKey enum. Not the game: the queries the
// plug-in makes, answered from RunManager, PhotonNetwork and the host's input state (GameHost).

using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;

public enum InputKey
{
    Grab = 0,
    Interact = 1,
    SecondaryAim = 2,
}

public static class SemiFunc
{
    /// <summary>A run with other players: true while in a Photon room.</summary>
    public static bool IsMultiplayer()
    {
        return PhotonNetwork.InRoom;
    }

    /// <summary>The master client, or the only client in single player.</summary>
    public static bool IsMasterClientOrSingleplayer()
    {
        return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    }

    public static bool RunIsLevel()
    {
        return RunKind() == RunManager.LevelKind.Level;
    }

    public static bool RunIsShop()
    {
        return RunKind() == RunManager.LevelKind.Shop;
    }

    public static bool RunIsLobby()
    {
        return RunKind() == RunManager.LevelKind.Lobby;
    }

    public static bool RunIsLobbyMenu()
    {
        return RunKind() == RunManager.LevelKind.LobbyMenu;
    }

    public static bool RunIsArena()
    {
        return RunKind() == RunManager.LevelKind.Arena;
    }

    private static RunManager.LevelKind RunKind()
    {
        return RunManager.instance != null ? RunManager.instance.levelKind : RunManager.LevelKind.None;
    }

    /// <summary>Thousands separated by commas: 12345 gives "12,345".</summary>
    public static string DollarGetString(int value)
    {
        return value.ToString("#,0", CultureInfo.InvariantCulture);
    }

    public static bool InputHold(InputKey key)
    {
        return GameHost.InputHeld(key);
    }

    public static bool InputDown(InputKey key)
    {
        return GameHost.InputWentDown(key);
    }

    /// <summary>Every live player avatar, in actor order.</summary>
    public static List<PlayerAvatar> PlayerGetList()
    {
        List<PlayerAvatar> list = new List<PlayerAvatar>();
        foreach (PlayerAvatar avatar in Object.FindObjectsOfType<PlayerAvatar>())
        {
            if (avatar != null)
            {
                list.Add(avatar);
            }
        }
        list.Sort((a, b) => ActorOf(a).CompareTo(ActorOf(b)));
        return list;
    }

    private static int ActorOf(PlayerAvatar avatar)
    {
        return avatar.photonView != null ? avatar.photonView.OwnerActorNr : 0;
    }

    /// <summary>The avatar whose PhotonView has this view id.</summary>
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID)
    {
        foreach (PlayerAvatar avatar in PlayerGetList())
        {
            if (avatar.photonView != null && avatar.photonView.ViewID == photonID)
            {
                return avatar;
            }
        }
        return null;
    }

    /// <summary>The cost of what lies in the shop's check (the shopping list), in thousands.</summary>
    public static int ShopGetTotalCost()
    {
        return ShopManager.instance != null ? ShopManager.instance.totalCost : 0;
    }

    /// <summary>The run's currency, in thousands.</summary>
    public static int StatGetRunCurrency()
    {
        return StatsManager.instance != null ? StatsManager.instance.RunStat("currency") : 0;
    }
}

/// <summary>A sound of the game (stand-in: it only counts its plays, for the tests).</summary>
public class Sound
{
    public int PlayCount;

    public void Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        PlayCount++;
    }
}
