using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Overrun;

/// <summary>
/// Peças de interface dos painéis: texto, slider, toggle e botão. O y de Slider e
/// Toggle é a posição vertical do controle na sua linha.
/// </summary>
internal static class UiKit
{
    internal static readonly Color Orange = new Color(1f, 0.63f, 0.24f, 1f);
    internal static readonly Color Dim = new Color(0.85f, 0.8f, 0.7f, 0.8f);

    private static T Make<T>(string name, Transform parent, Vector2 pos, float w, float h) where T : Component
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(T));
        go.transform.SetParent(parent, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchoredPosition = pos;
        rt.sizeDelta = new Vector2(w, h);
        return go.GetComponent<T>();
    }

    internal static Text Label(Transform parent, string text, Vector2 pos, int size, Color color, float w, float h, TextAnchor anchor)
    {
        Text t = Make<Text>("texto", parent, pos, w, h);
        t.font = GUIManager.Instance.AveriaSerifBold;
        t.text = text;
        t.fontSize = size;
        t.color = color;
        t.alignment = anchor;
        return t;
    }

    /// <summary>
    /// Título, slider e o valor em fmt(valor). Mexer no slider arredonda ao passo e chama
    /// set; o refresher só mostra get() de novo. Depois de cada set os refreshers rodam,
    /// pois um controle pode mudar o que outro mostra (o canal de cor liga a cor própria).
    /// </summary>
    internal static void Slider(Transform row, string title, float y, float width, float min, float max, float step,
        Func<float> get, Action<float> set, Func<float, string> fmt, List<Action> refreshers)
    {
        Label(row, title, new Vector2(-width / 4f, y), 16, Color.white, width / 2f, 24f, TextAnchor.MiddleLeft);
        Text shown = Label(row, fmt(get()), new Vector2(width / 2f - 60f, y), 16, Orange, 120f, 24f, TextAnchor.MiddleRight);
        Slider s = Make<Slider>("slider", row, new Vector2(0f, y - 28f), width, 20f);
        s.minValue = min;
        s.maxValue = max;
        s.SetValueWithoutNotify(get());
        s.onValueChanged.AddListener(v =>
        {
            set(Mathf.Clamp(Mathf.Round(v / step) * step, min, max));
            // O próprio refresher deste slider mostra o valor arredondado.
            Refresh(refreshers);
        });
        refreshers.Add(() =>
        {
            float value = get();
            s.SetValueWithoutNotify(value);
            shown.text = fmt(value);
        });
    }

    internal static void Toggle(Transform row, string title, float y, float width, Func<bool> get, Action<bool> set, List<Action> refreshers)
    {
        Toggle t = Make<Toggle>("toggle", row, new Vector2(-width / 2f + 12f, y), 24f, 24f);
        Label(t.transform, title, new Vector2(width / 2f, 0f), 16, Color.white, width - 40f, 24f, TextAnchor.MiddleLeft);
        t.SetIsOnWithoutNotify(get());
        t.onValueChanged.AddListener(v =>
        {
            set(v);
            Refresh(refreshers);
        });
        refreshers.Add(() => t.SetIsOnWithoutNotify(get()));
    }

    private static void Refresh(List<Action> refreshers)
    {
        foreach (Action r in refreshers)
            r();
    }

    internal static void Button(Transform parent, string text, Vector2 pos, float w, float h, Action onClick)
    {
        Button b = Make<Button>(text, parent, pos, w, h);
        Label(b.transform, text, Vector2.zero, 20, Color.white, w, h, TextAnchor.MiddleCenter);
        b.onClick.AddListener(() => onClick());
    }
}
