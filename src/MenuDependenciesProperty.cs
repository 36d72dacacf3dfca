/*
 * A serializable list of name IDs, editable in the Unity inspector.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BraneBex
{
	[Serializable]
	public class MenuDependenciesProperty 
	{
		[SerializeField]
		public List<string> nameIDs;
	}
}
