using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
	/// <summary>
	/// Travel map of the quest and score attack pages: a path of locations the team walks along,
	/// one leg per sub-quest or battle. A path is made once per map name, kept in PlayerPrefs so the
	/// map looks the same on every visit, and drawn as MAP_LOCATION_i (with a SPRITE child) under
	/// LocationsContainer and TEXT_LOCATION_i (the cleared label) under TextClearContainer.
	/// </summary>
	public class MapScroller : MonoBehaviour
	{
		public GameObject LocationsContainer;
		public GameObject TextClearContainer;

		/// <summary>
		/// Called each time a ToNextLocation leg ends.
		/// </summary>
		public Callback movementFinished;

		public float locationSpacing = 200f;
		public float pathAmplitude = 80f;

		private string pathName;
		private readonly List<Vector3> locations = new List<Vector3>();
		private readonly List<GameObject> builtObjects = new List<GameObject>();
		private int currentLocation;
		private float movementTime;
		private float movementDuration;
		private IEnumerator movement;

		public int getCurrentLocation { get { return currentLocation; } }

		/// <summary>
		/// Index of the last location of the path, -1 when no path is loaded.
		/// </summary>
		public int getEndLocation { get { return locations.Count - 1; } }

		/// <summary>
		/// Stops any walk and puts the team back on the first location; the path stays.
		/// </summary>
		public void Init()
		{
			StopMovement();
			currentLocation = 0;
			movementTime = 0f;
			movementDuration = 0f;
		}

		/// <summary>
		/// Removes the drawn locations; LoadPath or CreatePath draws them again.
		/// </summary>
		public void FreeLocationSprite()
		{
			foreach (GameObject obj in builtObjects)
			{
				// Detached at once, since Destroy only takes effect at the end of the frame and a
				// path drawn meanwhile reuses the same names.
				obj.transform.SetParent(null);
				obj.SetActive(false);
				Destroy(obj);
			}
			builtObjects.Clear();
			locations.Clear();
			pathName = null;
		}

		/// <summary>
		/// Draws the path saved under name and returns false when none was made yet. resetColors gives
		/// the location sprites back their normal colour when the path is already drawn.
		/// </summary>
		public bool LoadPath(string name, bool resetColors = false)
		{
			if (pathName == name && locations.Count > 0)
			{
				if (resetColors)
				{
					ResetLocations();
				}
				return true;
			}

			string saved = PlayerPrefs.GetString("MAP_PATH_" + name, string.Empty);
			if (saved == string.Empty)
			{
				return false;
			}

			List<Vector3> points = new List<Vector3>();
			foreach (string point in saved.Split('|'))
			{
				string[] xy = point.Split(';');
				points.Add(new Vector3(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture), 0f));
			}
			BuildPath(name, points);
			return true;
		}

		/// <summary>
		/// Makes a new path of nbSteps legs (nbSteps + 1 locations) under name, saves and draws it.
		/// The locations go left to right at a random height.
		/// </summary>
		public void CreatePath(string name, int nbSteps, bool resetColors = false)
		{
			List<Vector3> points = new List<Vector3>();
			string[] saved = new string[nbSteps + 1];
			for (int i = 0; i <= nbSteps; i++)
			{
				Vector3 point = new Vector3(i * locationSpacing, i == 0 ? 0f : Random.Range(-pathAmplitude, pathAmplitude), 0f);
				points.Add(point);
				saved[i] = point.x.ToString(CultureInfo.InvariantCulture) + ";" + point.y.ToString(CultureInfo.InvariantCulture);
			}
			PlayerPrefs.SetString("MAP_PATH_" + name, string.Join("|", saved));
			PlayerPrefs.Save();
			BuildPath(name, points);
		}

		/// <summary>
		/// Puts the team on location (clamped to the path) and stops any walk. markCleared shows the
		/// cleared label of every location passed, up to and including location.
		/// </summary>
		public void SetToLocation(int location, bool markCleared = false)
		{
			StopMovement();
			currentLocation = Mathf.Max(0, Mathf.Min(location, getEndLocation));
			movementTime = 0f;

			if (markCleared && TextClearContainer != null)
			{
				for (int i = 1; i <= currentLocation; i++)
				{
					Transform text = TextClearContainer.transform.Find("TEXT_LOCATION_" + i);
					if (text != null)
					{
						text.gameObject.SetActive(true);
					}
				}
			}
		}

		/// <summary>
		/// Seconds already walked on the current leg, e.g. after coming back to a running quest.
		/// </summary>
		public void SetCurrentTimeMovement(float seconds)
		{
			movementTime = seconds;
		}

		/// <summary>
		/// Walks to the next location in duration seconds after delay seconds, then calls
		/// movementFinished.
		/// </summary>
		public void ToNextLocation(float duration, float delay = 0f)
		{
			StopMovement();
			movementTime = 0f;
			movementDuration = duration;
			movement = Move(delay);
			StartCoroutine(movement);
		}

		private IEnumerator Move(float delay)
		{
			if (delay > 0f)
			{
				yield return new WaitForSeconds(delay);
			}
			while (movementTime < movementDuration)
			{
				yield return null;
				movementTime += Time.deltaTime;
			}
			currentLocation = Mathf.Min(currentLocation + 1, getEndLocation);
			movementTime = 0f;
			movement = null;
			if (movementFinished != null)
			{
				movementFinished();
			}
		}

		private void StopMovement()
		{
			if (movement != null)
			{
				StopCoroutine(movement);
				movement = null;
			}
		}

		private void BuildPath(string name, List<Vector3> points)
		{
			FreeLocationSprite();
			pathName = name;
			locations.AddRange(points);
			for (int i = 0; i < points.Count; i++)
			{
				GameObject location = new GameObject("MAP_LOCATION_" + i);
				location.transform.SetParent(LocationsContainer.transform, false);
				location.transform.localPosition = points[i];
				GameObject sprite = new GameObject("SPRITE");
				sprite.transform.SetParent(location.transform, false);
				sprite.AddComponent<Image>();
				builtObjects.Add(location);

				GameObject text = new GameObject("TEXT_LOCATION_" + i);
				text.transform.SetParent(TextClearContainer.transform, false);
				text.transform.localPosition = points[i];
				text.SetActive(false);
				builtObjects.Add(text);
			}
			if (currentLocation > getEndLocation)
			{
				currentLocation = getEndLocation;
			}
		}

		private void ResetLocations()
		{
			foreach (GameObject obj in builtObjects)
			{
				if (obj.name.StartsWith("TEXT_LOCATION_"))
				{
					obj.SetActive(false);
				}
				else
				{
					obj.transform.Find("SPRITE").GetComponent<Image>().color = Color.white;
				}
			}
		}
	}
}
