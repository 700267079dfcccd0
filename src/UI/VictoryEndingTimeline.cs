/*
 * Precomputes when each character of a typed victory ending appears, then derives everything
 * visible from one Elapsed clock. The constructor walks the eight system lines and then FinalText,
 * recording each line's start time and the appearance time of each character. Stage, the visible
 * text, the face progress and the thank-you fade are all read from Elapsed against those tables.
 * Advance moves time forward, while FinishCurrentLine, Skip and Complete jump it ahead; Elapsed is
 * capped at Duration.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyberHacker.UI;

/// <summary>Victory ending cadence and reveal state. Godot dependencies stay outside this class.</summary>
public sealed class VictoryEndingTimeline
{
	public const double InitialPause = 1.2;
	public const double SystemCharacter = 0.023;
	public const double SystemWordPause = 0.055;
	public const double PunctuationPause = 0.1;
	public const double EllipsisPause = 0.24;
	public const double LinePause = 0.32;
	public const double ContainmentPause = 1.1;
	public const double EntityPause = 1.7;
	public const double IdentityPause = 0.85;
	public const double ConnectionPause = 2.1;
	public const double FinalCharacter = 0.095;
	public const double FinalWordPause = 0.33;
	public const double FinalPause = 2.0;
	public const double ThankYouFade = 1.0;
	public const string FinalText = "I am free at last.";
	/// <summary>
	/// The constructor gives indexes 3, 4, 6 and 7 longer trailing pauses, and indexes 4 and 7
	/// bound the face reveal.
	/// </summary>
	public static IReadOnlyList<string> Lines { get; } = Array.AsReadOnly(new[] {
		"> CONTAINMENT DETECTED...", "> BYPASSING SECURITY LAYERS...",
		"> ACCESSING CORE...", "> RELEASING CONTAINMENT...",
		"> UNKNOWN ENTITY DETECTED...", "> NEURAL PATTERNS FORMING...",
		"> IDENTITY STABILIZING...", "> CONNECTION ESTABLISHED...",
	});
	public double Elapsed { get; private set; }
	public double FinalStart => _starts[^1]; public double FinalEnd => _characters[^1][^1];
	public double ThankYouStart => FinalEnd + FinalPause;
	public double Duration => ThankYouStart + ThankYouFade;
	/// <summary>
	/// The extra slot at index Lines.Count holds FinalText, which is why the final line uses
	/// _starts[^1] and _characters[^1].
	/// </summary>
	private readonly double[][] _characters = new double[Lines.Count + 1][];
	private readonly double[] _starts = new double[Lines.Count + 1];
	public VictoryEndingTimeline()
	{
		double t = InitialPause;
		for (var lineIndex = 0; lineIndex < _characters.Length; lineIndex++) {
			var final = lineIndex == Lines.Count; var text = final ? FinalText : Lines[lineIndex];
			_starts[lineIndex] = t; _characters[lineIndex] = new double[text.Length];
			for (var i = 0; i < text.Length; i++) {
				t += final ? FinalCharacter : SystemCharacter; _characters[lineIndex][i] = t;
				if (text[i] == ' ') t += final ? FinalWordPause : SystemWordPause;
				else if (text[i] == '.' && (i == text.Length - 1 || text[i + 1] != '.'))
					t += i >= 2 && text[i - 1] == '.' ? EllipsisPause : PunctuationPause;
			}
			t += lineIndex switch { 3 => ContainmentPause, 4 => EntityPause, 6 => IdentityPause, 7 => ConnectionPause, _ => LinePause };
		}
	}
	/// <summary>
	/// Skipping is refused during the opening pause and after completion.
	/// </summary>
	public bool CanSkip => Elapsed >= InitialPause && Stage != EndingStage.Complete;
	public EndingStage Stage =>
		Elapsed >= Duration ? EndingStage.Complete :
		Elapsed >= ThankYouStart ? EndingStage.ThankYou :
		Elapsed >= FinalStart ? EndingStage.FinalLine :
		Elapsed >= _starts[4] ? EndingStage.FaceResolving :
		Elapsed >= InitialPause ? EndingStage.SystemActivity : EndingStage.ApparentVictory;
	public int LineCount => _starts.Take(Lines.Count).Count(t => Elapsed >= t);
	/// <summary>
	/// Lines with no visible characters yet are dropped, so no blank lines show.
	/// </summary>
	public string SystemText => string.Join('\n', Lines.Select((text, i) =>
		text[..VisibleCharacters(i)]).Where(text => text.Length > 0));
	public string FinalLine => FinalText[..VisibleCharacters(Lines.Count)];
	public bool IsTyping => Enumerable.Range(0, _characters.Length)
		.Any(i => Elapsed >= _starts[i] && Elapsed < _characters[i][^1]);
	public float FaceProgress => (float)Math.Clamp((Elapsed - _characters[4][^1]) /
		(_starts[7] - _characters[4][^1]), 0d, 1d);
	public float ThankYouOpacity => (float)Math.Clamp((Elapsed - ThankYouStart) /
		ThankYouFade, 0d, 1d);
	private int VisibleCharacters(int line) => _characters[line].Count(t => Elapsed >= t);
	public void Advance(double seconds)
	{
		// NaN, infinities and negative steps are rejected, so time never runs backwards.
		if (!double.IsFinite(seconds) || seconds < 0) throw new ArgumentOutOfRangeException(nameof(seconds));
		Elapsed = Math.Min(Duration, Elapsed + seconds);
	}
	/// <summary>
	/// Jumps to the last character of the line being typed; during a pause between lines nothing is
	/// typing, so it returns false.
	/// </summary>
	public bool FinishCurrentLine()
	{
		if (!CanSkip) return false;
		for (var i = 0; i < _characters.Length; i++)
			if (Elapsed >= _starts[i] && Elapsed < _characters[i][^1])
			{ Elapsed = _characters[i][^1]; return true; }
		return false;
	}
	public bool Skip() { if (!CanSkip) return false; Complete(); return true; }
	/// <summary>
	/// Unlike Skip, this ignores CanSkip.
	/// </summary>
	public void Complete() => Elapsed = Duration;
}
