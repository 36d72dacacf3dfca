using UnityEngine;

namespace BraneBex
{
	/// <summary>
	/// End reward popup for score attack; it only sets the keys its base needs.
	/// </summary>
	public class PopupScoreAttackEnded : PopupEndRewards
	{
		public static string scene = "Popup_SCORE_ATTACK_ENDED";

		//use Awake instead of Start to avoid the message "[Screwed upTransform hierarchy] Got rect transformas a parent of rect transform"
		//for more information see http://unity3d.com/fr/support/documentation/Manual/UIAutoLayout.html
		public override void Awake ()
		{
			//use Awake for your init variable
			nameID = GetType().Name;

			base.Awake();
		}

		//manage here your popup stuff when open please
		public override void Enter()
		{
			mEventEndedReward       = Singleton<ScoreAttackManager>.Instance.mScoreAttackEndedRewards;
			mUserDataEndViewedKey   = "score_attack_EndViewed_ID";
			mEventTypeKey           = "score_attack";
			mEventBundleKey         = "score_attack_event";
			mEventGFSIDKey          = "score_id";
			mRewardsListCategory    = "Score Attack";

			// The keys must be set before base.Enter, which reads them.
			base.Enter();
		}
	}
}
