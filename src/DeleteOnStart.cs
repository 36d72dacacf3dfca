/*
 * Destroys its own GameObject as soon as Start runs.
 */
namespace BraneBex
{
	using UnityEngine;
	
	public class DeleteOnStart : MonoBehaviour
	{
		public DeleteOnStart()
		{
		}

		private void Start()
		{
			DestroyObject(this.gameObject);
		}
	}
}
