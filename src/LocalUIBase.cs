/*
 * Base for UI Toolkit panels: it caches the UIDocument root element on enable and offers a helper
 * to show or hide an element.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class LocalUIBase : MonoBehaviour
{
    public VisualElement Root;
    public virtual void OnEnable()
    {
        var UIdoc = GetComponent<UIDocument>();
        Root = UIdoc.rootVisualElement;
    }

    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    public static void SetFlexVisiable(bool Visiable, VisualElement Element)
    {
        if (Visiable)
        {
            Element.style.display = DisplayStyle.Flex;
        }
        else
        {
            // DisplayStyle.None takes the element out of layout entirely instead of only making it
            // invisible.
            Element.style.display = DisplayStyle.None;
        }
    }

}
