/*
 * Declares dialog variants and six ending stages numbered 0 to 5 in order.
 */
namespace CyberHacker.UI
{
	public enum DialogVariant
	{
		Information,
		Confirmation,
		Destructive
	}

	public enum EndingStage
	{
		ApparentVictory,
		SystemActivity,
		FaceResolving,
		FinalLine,
		ThankYou,
		Complete
	}
}
