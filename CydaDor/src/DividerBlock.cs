using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

/// <summary>Marks a horizontal separator line.</summary>
public class DividerBlock : MonoBehaviour { }
