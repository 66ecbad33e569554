/*
 * Output of 3D object generation; Paths starts as an empty list, not null.
 */
using System.Collections.Generic;

namespace ZalreBex.Models
{
    public class Object3dGenerationResult
    {
        public Object3dGenerationResult()
        {
        }
        public List<string> Paths { get; set; } = new List<string>();

    }
}
