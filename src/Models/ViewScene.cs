/*
 * Pairs a scene id with its display name for views.
 */
using System;

namespace Portal.Models
{
    public class ViewScene
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; }
    }
}
