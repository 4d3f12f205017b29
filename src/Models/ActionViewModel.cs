/*
 * Extends the shared Action entity with scene and type strings for views.
 */
using System;
using HydraShared.Entities;
using Action = HydraShared.Entities.Action;

namespace Portal.Models
{
    public class ActionViewModel : Action
    {
        public string Scene { get; set; }
        public string Type { get; set; }
    }
}
