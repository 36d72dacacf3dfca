// Stand-in for Unity's Standard Assets image effects (UnityStandardAssets.ImageEffects): the blur the menus switch on/off.
namespace UnityStandardAssets.ImageEffects
{
	public class PostEffectsBase : UnityEngine.MonoBehaviour { }
	public class BlurOptimized : PostEffectsBase { }
}
