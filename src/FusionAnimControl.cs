using UnityEngine;

namespace BraneBex
{
	public class FusionAnimControl : MonoBehaviour
	{	
		// Use this for initialization
		void Start()
		{
		}
		
		// Update is called once per frame
		void Update()
		{
		}
		
		/// <summary>
		/// Empty; nothing happens when the animation ends.
		/// </summary>
		public void AnimEnded()
		{
		}
	}
}
