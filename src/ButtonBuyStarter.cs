/*
 * Extends the diamond purchase button with starter-pack reward texts and a coroutine countdown
 * that refreshes days and hh:mm:ss labels once per second while isStarted is true.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using System.Collections;
using BraneBex;

namespace BraneBex
{
  public class ButtonBuyStarter : ButtonBuyDiamonds
  {
    public bool isStarted { get; set; }
    public Text nbGolds;
    public Text nbRedTonic;
    public Text nbRedStar;

    public TMPro.TMP_Text daysLeft;
    public TMPro.TMP_Text timeLeft;


    public IEnumerator UpdateTimer()
    {
      isStarted = true;
      System.DateTime cb_end_date = Utility.FromUnixTime((long)Singleton<EventManager>.Instance.mStarterPackPromo["spp_end_date"]);
      System.DateTime current = System.DateTime.UtcNow;
      long startDateTimestamp = (long)Singleton<PersistentDatasManager>.Instance.mUserProperties["start_date"];
      long currentTime =(long)Utility.ToUnixTime(System.DateTime.UtcNow);
      long oneWeek = 1296000000;
      // The end date defaults to the promo's spp_end_date. If start_date plus the oneWeek offset
      // is not yet past the current time, that sum becomes the end date instead.
      if(startDateTimestamp + oneWeek >= currentTime)
      {
        cb_end_date = Utility.FromUnixTime(startDateTimestamp + oneWeek);
      }


      System.TimeSpan tDelta = cb_end_date - current;
      float timeStep = 1.0f;
      WaitForSeconds waitForSecs = new WaitForSeconds(timeStep);
      // Setting isStarted to false ends the loop after the current wait. The labels are first
      // written only after the first one-second wait.
      while (isStarted)
      {
        yield return waitForSecs;
        int second = tDelta.Seconds;
        // current advances by the one-second step instead of being read from the clock again. The
        // labels are rewritten only when the seconds component of the remaining time changes.
        current = current.AddSeconds(timeStep);
        tDelta = cb_end_date - current;
        if (tDelta.Seconds != second)
        {
          daysLeft.text = String.Format("{0} days", tDelta.Days);
          timeLeft.text = String.Format("{0:00}:{1:00}:{2:00}", tDelta.Hours, tDelta.Minutes, tDelta.Seconds);
        }
      }
    }

  }
}
