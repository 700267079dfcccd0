/*
 * Plays the game's sound effects through a fixed pool of players on an SFX bus, plus a separate
 * looping heartbeat player. _Ready must run first: it creates the SFX bus if missing, preloads
 * each distinct file listed in the effect table and builds the players. Before that, Play finds no
 * voice and returns false, and SetCriticalIntegrity does nothing. Play picks a random file for the
 * effect, drops a repeat of the same file within 90 ms unless the event is committed, and uses the
 * first idle voice. EventSound maps battle events to effects, and PlayEvent plays them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using CyberHacker.Combat;

namespace CyberHacker.Audio;

public partial class AudioManager : Node
{
    public const int VoiceCount = 8;

    /// <summary>
    /// Paths are relative to the SFX folder and have no extension. Several effects share a file,
    /// and EnemyDestroyed has four variants from which Play picks one at random.
    /// </summary>
    private static readonly IReadOnlyDictionary<SoundEffect, string[]> Files = new Dictionary<SoundEffect, string[]>{
        [SoundEffect.NullPointer]=new[]{ "Combat/nullpointer" }, [SoundEffect.CodeBreakerImpact]=new[]{ "Combat/codebreaker_impact" },
        [SoundEffect.DroneCollapse]=new[]{ "Combat/drone_collapse" }, [SoundEffect.RootkitAttack]=new[]{ "Combat/rootkit_impact" },
        [SoundEffect.EnemySpawn]=new[]{ "Combat/enemy_spawn" }, [SoundEffect.TrojanLaunch]=new[]{ "Combat/trojan_launch" },
        [SoundEffect.EnemyAttackMedium]=new[]{ "Combat/enemy_attack_medium" }, [SoundEffect.MemoryLock]=new[]{ "Combat/memory_lock_apply" },
        [SoundEffect.EnemyAttackSmall]=new[]{ "Combat/enemy_attack_small" }, [SoundEffect.EnemyAttackLarge]=new[]{ "Combat/enemy_attack_large" },
        [SoundEffect.PayloadExplosion]=new[]{ "Combat/payload_give_damage" }, [SoundEffect.Paralysis]=new[]{ "Combat/ddos_apply" },
        [SoundEffect.Isolation]=new[]{ "Combat/isolation_apply" }, [SoundEffect.Phishing]=new[]{ "Combat/phishing_apply" },
        [SoundEffect.FirewallBreak]=new[]{ "Combat/firewall_breaker_impact" }, [SoundEffect.Adapted]=new[]{ "Combat/adapted_block" },
        [SoundEffect.StolenCredits]=new[]{ "collect" }, [SoundEffect.Click]=new[]{ "click" }, [SoundEffect.ServerSelect]=new[]{ "click" },
        [SoundEffect.HackStart]=new[]{ "insertdisc" }, [SoundEffect.ProgramSelect]=new[]{ "click" }, [SoundEffect.TargetSelect]=new[]{ "click" },
        [SoundEffect.ProgramExecute]=new[]{ "Combat/execute" }, [SoundEffect.EnemyAttack]=new[]{ "Combat/enemyaction" }, [SoundEffect.EnemyDamage]=new[]{ "Combat/givedamage" },
        [SoundEffect.FirewallHit]=new[]{ "Combat/shieldloss" }, [SoundEffect.FirewallGain]=new[]{ "Combat/shieldgain" }, [SoundEffect.Repair]=new[]{ "Combat/heal" },
        [SoundEffect.StatusApplied]=new[]{ "Combat/effectonenemy" },
        [SoundEffect.EnemyDestroyed]=new[]{ "Combat/death1", "Combat/death2", "Combat/death3", "Combat/death4" },
        [SoundEffect.Victory]=new[]{ "Combat/win" }, [SoundEffect.Defeat]=new[]{ "Combat/lose" }, [SoundEffect.JackOut]=new[]{ "Combat/disconnect" },
        [SoundEffect.EndTurn]=new[]{ "click" }, [SoundEffect.RewardProgram]=new[]{ "collect" }, [SoundEffect.RewardLoot]=new[]{ "downloadloot" },
        [SoundEffect.RewardSkip]=new[]{ "click" }, [SoundEffect.Continue]=new[]{ "click" }
    };

    // Gains are applied at playback only.
    private static readonly IReadOnlyDictionary<SoundEffect, float> Gains = new Dictionary<SoundEffect, float> {
        [SoundEffect.PayloadExplosion]=-6f, [SoundEffect.Paralysis]=-6f, [SoundEffect.Isolation]=-6f,
        [SoundEffect.Phishing]=-6f, [SoundEffect.FirewallBreak]=-6f, [SoundEffect.Adapted]=-6f
    };

    /// <summary>
    /// Keyed by the same relative path used in Files. A path whose load returned null has no entry,
    /// so Play returns false for it.
    /// </summary>
    private readonly Dictionary<string, AudioStream> _streams=new();
    /// <summary>
    /// Keyed by file name, not by effect, so all effects mapped to "click" share one 90 ms
    /// throttle.
    /// </summary>
    private readonly Dictionary<string, ulong> _lastPlayed=new();
    private readonly List<AudioStreamPlayer> _voices=new();
    private readonly Random _random=new();
    /// <summary>
    /// Only read when _Ready creates the players, so a later change does not move existing voices.
    /// SfxVolume always uses the bus named "SFX", not this property.
    /// </summary>
    public string PlaybackBus{get;set;}="SFX";
    private AudioStreamPlayer _heartbeat;

    public bool HeartbeatActive=>_heartbeat!=null&&_heartbeat.Playing;

    /// <summary>Starts the heartbeat loop while integrity is critical, and stops it otherwise.</summary>
    public void SetCriticalIntegrity(bool critical){
        if(_heartbeat==null)return;
        // The check for Playing stops the loop from restarting on repeated calls, and nothing
        // starts under the headless display server.
        if(critical&&!_heartbeat.Playing&&DisplayServer.GetName()!="headless")_heartbeat.Play();
        else if(!critical)_heartbeat.Stop();
    }
    public static AudioManager For(Node node)=>node.GetNode<AudioManager>("/root/AudioManager");
    /// <summary>
    /// Unmapped effects give an empty list rather than null.
    /// </summary>
    public static IReadOnlyList<string> ResourcesFor(SoundEffect effect)=>Files.TryGetValue(effect,out var refs)?Array.AsReadOnly(refs):Array.Empty<string>();
    public static bool IsMapped(SoundEffect effect)=>Files.ContainsKey(effect);
    public int LoadedStreamCount=>_streams.Count;
    public float SfxVolume{
        // A muted bus reads as 0. Otherwise decibels convert to linear, so -6 dB reads about 0.5.
        get=>AudioServer.IsBusMute(AudioServer.GetBusIndex("SFX"))?0f:Mathf.DbToLinear(AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("SFX")));
        set{
            if(!float.IsFinite(value))throw new ArgumentOutOfRangeException(nameof(value));
            int i=AudioServer.GetBusIndex("SFX");var v=Mathf.Clamp(value,0f,1f);
            // Zero mutes the bus and still sets about -80 dB through the 0.0001 floor. Values
            // outside 0..1 are clamped, so 1.5 becomes 0 dB and 0.5 becomes about -6 dB.
            AudioServer.SetBusMute(i,v==0);AudioServer.SetBusVolumeDb(i,Mathf.LinearToDb(Mathf.Max(v,.0001f)));
        }
    }
    public override void _Ready(){
        // A newly created bus routes to Master at -6 dB. An existing bus is left as it is.
        if(AudioServer.GetBusIndex("SFX")<0){AudioServer.AddBus();int i=AudioServer.BusCount-1;AudioServer.SetBusName(i,"SFX");AudioServer.SetBusSend(i,"Master");AudioServer.SetBusVolumeDb(i,-6f);}
        // Distinct loads a shared file such as "click" only once, so Add never meets a duplicate
        // key.
        foreach(string r in Files.Values.SelectMany(v=>v).Distinct()){
            var s=GD.Load<AudioStream>("res://Assets/Audio/SFX/"+r+".wav");
            // A WAV marked as looping whose loop end is not after its start is switched to play
            // once.
            if(s is AudioStreamWav w&&w.LoopMode!=AudioStreamWav.LoopModeEnum.Disabled&&w.LoopEnd<=w.LoopBegin)w.LoopMode=AudioStreamWav.LoopModeEnum.Disabled;
            if(s!=null)_streams.Add(r,s);
        }
        for(int i=0;i<VoiceCount;i++){var p=new AudioStreamPlayer{Name=$"Voice{i}",Bus=PlaybackBus};AddChild(p);_voices.Add(p);}
        // One dedicated, looping player for the critical-integrity heartbeat, kept apart from the voice pool above.
        _heartbeat=new AudioStreamPlayer{Name="CriticalHeartbeat",Bus=PlaybackBus,VolumeDb=3f,Stream=GD.Load<AudioStream>("res://Assets/Audio/SFX/Combat/heartbeat.wav")};
        // The loop spans the whole sample: length in seconds times mix rate gives the end frame,
        // so 1.5 s at 44100 Hz ends at 66150.
        if(_heartbeat.Stream is AudioStreamWav hw){hw.LoopBegin=0;hw.LoopEnd=(int)(hw.GetLength()*hw.MixRate);hw.LoopMode=AudioStreamWav.LoopModeEnum.Forward;}
        AddChild(_heartbeat);
    }
    /// <summary>Stops the heartbeat and cuts every voice instantly.</summary>
    public void StopAll(){
        SetCriticalIntegrity(false);
        // Each voice is left idle with no stream, so the next Play can use it.
        foreach(var v in _voices){v.Stop();v.Stream=null;}
    }
    /// <summary>
    /// Returns true only when a voice actually started. committedEvent skips the throttle but not
    /// the voice limit.
    /// </summary>
    public bool Play(SoundEffect effect,bool committedEvent=false){
        if(DisplayServer.GetName()=="headless"||!Files.TryGetValue(effect,out var names))return false;
        string name=names[_random.Next(names.Length)];var now=Time.GetTicksMsec();
        // A click at 1000 ms followed by another at 1050 ms drops the second, since 50 < 90. A
        // click at 1090 plays.
        if(!committedEvent&&_lastPlayed.TryGetValue(name,out var last)&&now-last<90)return false;
        // When all voices are busy the sound is dropped; nothing already playing is cut off.
        var voice=_voices.FirstOrDefault(v=>!v.Playing);
        if(voice==null||!_streams.TryGetValue(name,out var stream))return false;
        // The timestamp is recorded only when playback starts. Effects without a gain entry play
        // at 0 dB.
        _lastPlayed[name]=now;voice.VolumeDb=Gains.GetValueOrDefault(effect);voice.Stream=stream;voice.Play();return true;
    }
    /// <summary>
    /// The result of Play is discarded and committedEvent is never passed, so event sounds are
    /// always throttled.
    /// </summary>
    public void PlayEvent(BattleEvent e,bool actionFeedback){var effect=EventSound(e,actionFeedback);if(effect is not null)Play(effect.Value);}
    /// <summary>
    /// The first matching arm wins. A firewall change makes a sound only with actionFeedback: a
    /// gain plays whatever EnemyId is, a loss only with EnemyId set, and no change is silent.
    /// Damage without EnemyId and enemy actions other than Attack are also silent.
    /// </summary>
    public static SoundEffect? EventSound(BattleEvent e,bool actionFeedback)=>e.Kind switch{
        BattleEventKind.ProgramExecuted=>SoundEffect.ProgramExecute,
        BattleEventKind.EnemyAction when e.ActionType==BattleEngine.EnemyActionType.Attack=>SoundEffect.EnemyAttack,
        BattleEventKind.Damage when e.EnemyId!=null=>SoundEffect.EnemyDamage,
        BattleEventKind.Healing=>SoundEffect.Repair,
        BattleEventKind.FirewallChanged when actionFeedback&&e.After>e.Before=>SoundEffect.FirewallGain,
        BattleEventKind.FirewallChanged when actionFeedback&&e.EnemyId!=null&&e.After<e.Before=>SoundEffect.FirewallHit,
        BattleEventKind.StatusApplied=>SoundEffect.StatusApplied,
        BattleEventKind.EnemyKilled=>SoundEffect.EnemyDestroyed,
        BattleEventKind.Victory=>SoundEffect.Victory,
        BattleEventKind.Defeat=>SoundEffect.Defeat,
        BattleEventKind.JackOut=>SoundEffect.JackOut,
        _=>null
    };
}
