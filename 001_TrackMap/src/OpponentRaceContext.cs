/*
 * Holds one opponent's snapshot as rebuilt by RaceContextController on each context update. It
 * covers the opponent's class, its overall and class positions relative to the player, lap and
 * track gaps, and ahead/behind direction. It also carries the derived relationship and relevance
 * flags used to pick battle and traffic radio calls.
 */
using System;
using UnityEngine;

[Serializable]
public class OpponentRaceContext
{
    [Header("Vehicle")]
    public int vehicleId;
    public string rawClassName;
    public RaceClassTier classTier;

    [Header("Race Position")]
    public int overallPosition;
    public int playerOverallPosition;
    public int overallPositionDifference;

    public int classPosition;
    public int playerClassPosition;
    public int classPositionDifference;

    [Header("Race Relationship")]
    public OpponentRelationship relationship;
    public bool sameClass;
    public bool sameLap;

    public bool shouldFight;
    public bool shouldNotFight;

    public bool isFasterClass;
    public bool isSlowerClass;

    [Header("Lap / Gap")]
    public int lapDifference;
    public float raceProgressGapMeters;

    public float signedTrackGap;
    public float absoluteTrackGap;

    /// <summary>
    /// timeGapSeconds is -1 whenever hasReliableTimeGap is false, so readers test the flag or check
    /// for a non-negative value.
    /// </summary>
    public bool hasReliableTimeGap;
    public float timeGapSeconds;

    [Header("Direction")]
    public bool isAhead;
    public bool isBehind;

    [Header("Relevance")]
    public bool isNearby;
    public bool isDirectClassRival;
    public bool isFightRelevant;
    public bool isRadioRelevant;
}
