/*
 * Wraps a single float progress value for transfer.
 */
using System;

namespace ZalreBex.Models
{
    public class ProgressVo
    {
        public float Progress { get; set; }
    }
}
