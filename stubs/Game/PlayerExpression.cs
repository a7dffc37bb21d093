// Stand-in for the game's expressions: PlayerExpression (expression list with eye settings, toggles, wheel
// picks, eyelid transforms, weights into PlayerAvatar.playerExpressions), EyeSettings, and the HUD expression
// wheel with its pie pieces and portrait cache.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class EyeSettings
{
    public float upperLidClosedPercent, lowerLidClosedPercent, upperLidAngle, lowerLidAngle;
}

public class PlayerExpression : MonoBehaviour
{
    public class ToggleExpressionInput { public int index; public bool active; }
    public class Expression { public string name; public EyeSettings leftEye = new EyeSettings(), rightEye = new EyeSettings(); }

    // Index i >= 1 is shown while InputKey.Expression<i> is held; 5 closes the eyes.
    static readonly string[] Names = { "Neutral", "Angry", "Happy", "Sad", "Surprised", "Eyes Closed", "Scared" };
    public PlayerAvatar playerAvatar;
    public List<Expression> expressions = new List<Expression>();
    public List<ToggleExpressionInput> inputToggleList = new List<ToggleExpressionInput>();
    public List<int> wheelExpressions = new List<int>();
    public Dictionary<int, float> faceWeights = new Dictionary<int, float>();   // weight of a toggled expression (host Face)
    public GameObject eyelidLeft, eyelidRight;
    public Transform eyelidLeftScale, eyelidRightScale, leftUpperEyelidRotationX, leftLowerEyelidRotationX, rightUpperEyelidRotationX,
        rightLowerEyelidRotationX, leftUpperEyeLidRotationZ, rightUpperEyelidRotationZ, leftLowerEyelidRotationZ, rightLowerEyelidRotationZ;

    void Awake()
    {
        for (int i = 0; i < Names.Length; i++)
        {
            expressions.Add(new Expression { name = Names[i] });
            inputToggleList.Add(new ToggleExpressionInput { index = i });
        }
        foreach (var eye in new[] { expressions[5].leftEye, expressions[5].rightEye })
        {
            eye.upperLidClosedPercent = 90f;
            eye.lowerLidClosedPercent = 60f;
        }
        eyelidLeft = Lid("Eyelids L", -0.1f, out eyelidLeftScale, out leftUpperEyelidRotationX, out leftUpperEyeLidRotationZ, out leftLowerEyelidRotationX, out leftLowerEyelidRotationZ);
        eyelidRight = Lid("Eyelids R", 0.1f, out eyelidRightScale, out rightUpperEyelidRotationX, out rightUpperEyelidRotationZ, out rightLowerEyelidRotationX, out rightLowerEyelidRotationZ);
    }

    GameObject Lid(string name, float x, out Transform scale, out Transform upX, out Transform upZ, out Transform loX, out Transform loZ)
    {
        var root = new GameObject(name);
        root.transform.SetParent(transform, false);
        root.transform.localPosition = new Vector3(x, 1.6f, 0.2f);
        scale = T("Scale", root.transform);
        upZ = T("Upper Z", scale);
        upX = T("Upper X", upZ);
        loZ = T("Lower Z", scale);
        loX = T("Lower X", loZ);
        return root;
    }

    static Transform T(string name, Transform parent)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        return t;
    }

    void Update()
    {
        bool local = playerAvatar == PlayerAvatar.instance;
        for (int i = 0; i < expressions.Count; i++)
        {
            float w = local && i >= 1 && i <= 6 && SemiFunc.InputHold(InputKey.Expression1 + i - 1) ? 100f : 0f;
            if (inputToggleList[i].active) w = Mathf.Max(w, faceWeights.TryGetValue(i, out var f) ? f : 100f);
            if (wheelExpressions.Contains(i)) w = 100f;
            playerAvatar.playerExpressions[i] = w;
        }
    }
}

public class PlayerExpressionWheel : MonoBehaviour
{
    public RectTransform wheelRoot;
    public AnimationCurve itemCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    public float wheelSizeMultiplier = 1f;
    ExpressionWheelPortraitCache expressionPortraits = new ExpressionWheelPortraitCache();

    void Update() => expressionPortraits.Tick();
}

/// <summary>
/// Nothing in this stub overrides the mesh. The angles, radii, colors and rim width set by
/// CursorSet and the two PiePiece setters are only stored, so the component draws Unity's default
/// Graphic, a filled rectangle in its color, and not a pie slice with a rim.
/// </summary>
public class ExpressionWheelPortrait : Graphic
{
    public bool isCursor;
    public float startAngle, angleSize, innerRadius, outerRadius, rimWidth;
    public Color fillColor, rimColor;

    public void CursorSet() => isCursor = true;
    public void PiePieceSet(float _startAngle, float _angleSize, float _innerRadius, float _outerRadius)
    {
        startAngle = _startAngle; angleSize = _angleSize; innerRadius = _innerRadius; outerRadius = _outerRadius;
    }
    public void PiePieceVisualsSet(Color _fill, Color _rim, float _rimWidth) { fillColor = _fill; rimColor = _rim; rimWidth = _rimWidth; }
}

// Renders one missing portrait (a face disc) per Tick.
public class ExpressionWheelPortraitCache
{
    bool[] portraitReady = new bool[7];
    readonly Texture2D[] portraits = new Texture2D[7];

    public Texture Get(int index) => portraitReady[index] ? portraits[index] : null;

    public void Tick()
    {
        int i = System.Array.IndexOf(portraitReady, false);
        if (i < 0) return;
        var t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        for (int x = 0; x < 32; x++)
            for (int y = 0; y < 32; y++)
                t.SetPixel(x, y, new Color(1f, 0.9f, 0.6f, (x - 15.5f) * (x - 15.5f) + (y - 15.5f) * (y - 15.5f) < 225f ? 1f : 0f));
        t.Apply(false);
        portraits[i] = t;
        portraitReady[i] = true;
    }
}
