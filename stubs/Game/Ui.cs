// Stand-in for the game: the HUD (vitals with poison and fire indicators), the weapon inspection UI and input sprites, plain; only what the plug-ins and the start call.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class VitalsUI : MonoBehaviour
{
    private CanvasGroup _poisonGroup;
    private Image _poisonImage;
    private Image _poisonPercent;
    private CanvasGroup _fireGroup;
    private Image _fireImage;
    private Image _firePercent;
    private Image _firePercentLerped;

    public CanvasGroup PoisonGroup => _poisonGroup;
    public CanvasGroup FireGroup => _fireGroup;

    internal void Setup(CanvasGroup poisonGroup, Image poisonImage, Image poisonPercent,
        CanvasGroup fireGroup, Image fireImage, Image firePercent, Image firePercentLerped)
    {
        _poisonGroup = poisonGroup;
        _poisonImage = poisonImage;
        _poisonPercent = poisonPercent;
        _fireGroup = fireGroup;
        _fireImage = fireImage;
        _firePercent = firePercent;
        _firePercentLerped = firePercentLerped;
    }

    // Both indicators start hidden.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        _poisonGroup.alpha = 0f;
        _fireGroup.alpha = 0f;
    }

    // Shows the local player's poison and fire with their remaining time as fill.
    private void Update()
    {
        var player = Player.LocalPlayer;
        var vitals = player ? player.Vitals : null;
        var poison = vitals ? vitals.PoisonPercent : 0f;
        var fire = vitals ? vitals.FirePercent : 0f;
        _poisonGroup.alpha = poison > 0f ? 1f : 0f;
        _poisonPercent.fillAmount = poison;
        _fireGroup.alpha = fire > 0f ? 1f : 0f;
        _firePercent.fillAmount = fire;
        _firePercentLerped.fillAmount = Mathf.Lerp(_firePercentLerped.fillAmount, fire, Mathf.Clamp01(Time.deltaTime * 10f));
    }
}

public class WeaponUI : MonoBehaviour
{
    private Item _inspectedItem;
    private string _extraDescription = "";
    private TextMeshProUGUI _inspectText;

    public string Text => _inspectText.text;

    internal void Setup(TextMeshProUGUI inspectText) => _inspectText = inspectText;

    // Starts showing an item (null hides): its extra lines, then the text.
    public string Inspect(Item item)
    {
        _inspectedItem = item;
        _extraDescription = item ? item.GetExtraDescription() : "";
        UpdateInspectedItemText();
        return _inspectText.text;
    }

    private void Update()
    {
        if (_inspectedItem)
            UpdateInspectedItemText();
    }

    // Builds the shown text from the item's name, description and the extra description.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateInspectedItemText()
    {
        if (!_inspectedItem)
        {
            _inspectText.text = "";
            return;
        }
        var description = string.IsNullOrEmpty(_inspectedItem.Description) ? "" : "\n" + _inspectedItem.Description;
        _inspectText.text = _inspectedItem.GetName() + description + "\n" + _extraDescription;
    }
}

public enum InputScheme
{
    KeyboardMouse,
    Gamepad
}

public static class InputSchemeSelection
{
    public static InputScheme CurrentScheme = InputScheme.KeyboardMouse;
}

public static class SpriteManager
{
    // The input's sprite name for the scheme; the stand-in has no input sprites (art), so none.
    public static string InputToSpriteName(InputAction action, InputScheme scheme) => null;
}
