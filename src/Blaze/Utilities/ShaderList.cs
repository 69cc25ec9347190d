/*
 * Exposes a public, serialized array of Shader references on a GameObject.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Blaze.Utilities
{
    public class ShaderList : MonoBehaviour
    {
        public Shader[] List;
    }
}
