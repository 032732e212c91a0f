/*
 * Holds the match rules. Init binds each rule to the BepInEx config file under Options, and
 * PersonalSettings snapshots the local player's bound values. CurrentSettings holds the rules in
 * force. The implicit string conversions serialise instances to and from JSON with JsonUtility,
 * which reads only the four public instance fields.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace UltimateChickenSpider;

[System.Serializable]
public class UcsConfig
{
    public enum DeathType
    {
        Damage,
        Hazard,
        Death
    }

    private static ConfigEntry<DeathType> _deathType;
    private static ConfigEntry<int> _targetPoints, _winPoints, _firstPoints;

    public static UcsConfig CurrentSettings = new();

    /// <summary>
    /// Builds a new instance on every read, so later config edits leave earlier copies unchanged;
    /// reading it before Init throws, because the entries are still null.
    /// </summary>
    public static UcsConfig PersonalSettings => new()
    {
        deathType = _deathType.Value,
        targetPoints = _targetPoints.Value,
        winPoints = _winPoints.Value,
        firstPoints = _firstPoints.Value
    };

    /// <summary>
    /// These defaults match the config defaults, so a new CurrentSettings equals an untouched
    /// config.
    /// </summary>
    public DeathType deathType = DeathType.Damage;
    public int targetPoints = 1000;
    public int winPoints = 10;
    public int firstPoints = 5;

    public static void Init(ConfigFile config)
    {
        _deathType = config.Bind("Options",
            "DeathType", DeathType.Damage,
            "Whether a player should lose the round on damage, hazard damage or death");

        _targetPoints = config.Bind("Options",
            "TargetPoints", 1000,
            "The number of points required to win");

        _winPoints = config.Bind("Options",
            "WinPoints", 10,
            "The number of points given for reaching the end");

        _firstPoints = config.Bind("Options",
            "FirstPoints", 5,
            "Bonus points for reaching the end first");
    }

    public static implicit operator string(UcsConfig config) => JsonUtility.ToJson(config);
    public static implicit operator UcsConfig(string s) => JsonUtility.FromJson<UcsConfig>(s);
}
