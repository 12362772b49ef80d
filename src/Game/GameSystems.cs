/*
 * Shared game enums plus the IOpinions contract. An IOpinions has an Id and a Left flag. It reads
 * and sets integer opinions keyed by another party's id. It also keeps a list of note strings for
 * each id.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;


namespace Brinobex.Game;

public enum AvatarScope { MainCharactersOnly, Everyone }

public enum CallKind { Follow, Back, Oppose, Spread }

public enum GoalTalk { Full, AbandonOnly, Off }

public interface IOpinions
{
    string Id { get; }

    bool Left { get; }

    int OpinionOf(string id);

    void SetOpinion(string id, int value);

    Dictionary<string, List<string>> OpinionNotes { get; }
}

public enum MilestoneStatus { Active, Completed, Bypassed }

public enum NoticeKind { Like, Retweet, Reply, Follow, Unfollow, Relationship, Level, Event, Dm, System, RequestAccepted, Addressed, Breaking, BadNews }

public enum StatKind { Charisma, Wit, Empathy, Influence, Resilience }

public enum VictoryMode { Sandbox, FirstTo, MostOf }
