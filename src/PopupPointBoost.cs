/*
 * Fills the point boost popup: each of up to seven day rows shows how many hour entries the event
 * lists for that day, and rows beyond the event's day count are hidden.
 */
using UnityEngine.UI;

namespace BraneBex
{
    public class PopupPointBoost : Popup
    {
        new public static string scene = "Popup_POINT_BOOST";

        public Text[] xxADay;

        override public void Awake()
        {
            nameID = GetType().Name;
            base.Awake();
        }

        public override void Enter()
        {
            base.Enter();
            int nbDays = Singleton<EventManager>.Instance.mPointBoostEvent["days"].AsArray().Count;

            // Fixed at 7 rows, so xxADay needs at least seven entries; days past the seventh are
            // not shown.
            for (int i = 0; i < 7; i++)
            {
                if (nbDays > i)
                {
                    int nbHours = Singleton<EventManager>.Instance.mPointBoostEvent["days"][i]["hours"].AsArray().Count;
                    xxADay[i].transform.parent.gameObject.SetActive(true);
                    xxADay[i].text = nbHours.ToString();
                }
                else
                {
                    xxADay[i].transform.parent.gameObject.SetActive(false);
                }
            }
        }

    }
}
