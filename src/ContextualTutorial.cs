/*
 * Loads a prefab from Resources/Prefabs, named by prefabObj, as a child of prefabParent.
 * DestroyPrefab destroys the first child of that parent, unloads unused assets and deactivates
 * this object.
 */
using UnityEngine;

namespace BraneBex{
public class ContextualTutorial : MonoBehaviour {
	public string prefabObj;
	public Transform prefabParent;

	public void InstantiatePrefab()
	{
		var asset = Resources.Load("Prefabs/"+prefabObj) as GameObject;
		if(asset != null)
		{
			var instantiatePrefab = Instantiate(asset, prefabParent, false) as GameObject;
		}
		else Utility.LogError("Cannot instantiate " + prefabObj);
	}

	public void DestroyPrefab()
	{
		// An empty parent is a no-op, so this object stays active.
		if(prefabParent.childCount > 0)
		{
			var go = prefabParent.GetChild(0).gameObject;
			go.transform.SetParent(null);
			Destroy(go);
			Resources.UnloadUnusedAssets();

			gameObject.SetActive(false);
		}
	}
}

}
