/*
 * Each frame, in the editor too, sets the attached Light's intensity and colour and the scene's
 * ambient intensity from how high the light points above the horizon.
 */
using Unity.Mathematics;
using UnityEngine;

[ExecuteAlways]
public class FastSky_Sun_Color : MonoBehaviour
{
    [SerializeField] private float sunIntensity = 5.0f;

    private Light _light;

    [SerializeField]
    private Color dayColour;
    
    [SerializeField]
    private Color eveningColour;
    
    void Update()
    {
        if (_light == null)
        {
            this._light = GetComponent<Light>();
        }
        
        // 1 when the light shines straight down, 0 at the horizon, negative below it.
        float dotProduct = Vector3.Dot(-transform.forward, Vector3.up);
        float scaledDot = Mathf.Clamp(dotProduct + 0.9f, 0, 1);
        // Weights near 1 just above the horizon, falling to 0 overhead; for example, dot 0.2 gives
        // posSign 0.8 and negSign 0.
        float posSign = (1 - Mathf.Clamp01(dotProduct)) * Mathf.Clamp01(Mathf.Sign(dotProduct));
        float negSign = (1 - Mathf.Clamp01(-dotProduct)) * Mathf.Clamp01(Mathf.Sign(-dotProduct));
        
        posSign = Mathf.Pow(math.smoothstep(0, 0.9f, posSign), 5);
        negSign = Mathf.Pow(negSign, 5);
        
        // scaledDot reaches 1 once dot is 0.1; at dot -0.4, 0.5^5 ≈ 0.03 keeps intensity near 0.1.
        _light.intensity = Mathf.Lerp(0.1f, this.sunIntensity, Mathf.Pow(scaledDot, 5));
        _light.color = Color.Lerp(dayColour, eveningColour, posSign + negSign);
        RenderSettings.ambientIntensity = Mathf.Lerp(2.5f, 1f, Mathf.Pow(scaledDot, 5));
    }
}
