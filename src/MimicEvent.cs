namespace LethalMimics;

/// <summary>One time an enemy spoke in someone's voice, as <see cref="MimicManager.RecentMimics"/> lists it.</summary>
public sealed class MimicEvent(EnemyAI enemy, ulong owner, float time)
{
    public readonly EnemyAI Enemy = enemy;
    public readonly ulong Owner = owner;
    public readonly float Time = time;
}
