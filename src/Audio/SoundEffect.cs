/*
 * Names the sounds AudioManager can play; it maps each value to files, and Play returns false for
 * any value that has no mapping.
 */
using System.Runtime.CompilerServices;
using Godot;

namespace CyberHacker.Audio;

public enum SoundEffect{NullPointer,CodeBreakerImpact,DroneCollapse,RootkitAttack,EnemySpawn,TrojanLaunch,EnemyAttackMedium,MemoryLock,EnemyAttackSmall,EnemyAttackLarge,PayloadExplosion,Paralysis,Isolation,Phishing,FirewallBreak,Adapted,StolenCredits,Click,ServerSelect,HackStart,ProgramSelect,TargetSelect,ProgramExecute,EnemyAttack,EnemyDamage,FirewallHit,FirewallGain,Repair,StatusApplied,EnemyDestroyed,Victory,Defeat,JackOut,EndTurn,RewardProgram,RewardLoot,RewardSkip,Continue}
