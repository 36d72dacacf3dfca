using System.Collections.Generic;
using UnityEngine;

public class ObjectsVirtualParent : MonoBehaviour
{

    public GameObject realParent;
    public int startIndex;
    public int count;

    public GameObject[] virtualChildren;

    public ObjectsVirtualParent()
    {
    }

    private void OnEnable()
    {
        // Children are gathered only while the array is empty, so a list filled in the Inspector
        // is kept.
        if (virtualChildren.Length == 0)
        {
            List<GameObject> l = new List<GameObject>();
            // With startIndex 2 and count 3, this picks children 2, 3 and 4.
            for (int i = startIndex; i < startIndex + count; ++i)
            {
                l.Add(realParent.transform.GetChild(i).gameObject);
            }
            virtualChildren = l.ToArray();
        }
        foreach (GameObject child in virtualChildren)
        {
            child.SetActive(true);
        }
    }
    private void OnDisable()
    {
        foreach (GameObject child in virtualChildren)
        {
            child.SetActive(false);
        }
    }
    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }
}
