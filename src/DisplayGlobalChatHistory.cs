using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    /// <summary>
    /// Home page preview of the global chat: one line per text, the newest message in the last one.
    /// </summary>
    public class DisplayGlobalChatHistory : MonoBehaviour
    {
        public Text[] texts;

        /// <summary>
        /// Keeps the texts.Length most recent messages by timestamp; lines without a message are
        /// emptied and hidden.
        /// </summary>
        public void UpdateContent(List<TchatScrollRectAdapter.sTchatDatas> messages)
        {
            // OrderBy keeps the received order of messages sent in the same second.
            List<TchatScrollRectAdapter.sTchatDatas> sorted = messages == null ? new List<TchatScrollRectAdapter.sTchatDatas>() : messages.OrderBy(m => m.timestamp).ToList();

            int first = sorted.Count - texts.Length;
            for (int i = 0; i < texts.Length; i++)
            {
                int index = first + i;
                if (index >= 0)
                {
                    texts[i].text = sorted[index].nickname + ": " + sorted[index].message;
                    texts[i].gameObject.SetActive(true);
                }
                else
                {
                    texts[i].text = string.Empty;
                    texts[i].gameObject.SetActive(false);
                }
            }
        }
    }
}
