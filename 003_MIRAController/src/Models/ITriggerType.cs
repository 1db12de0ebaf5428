/*
 * Contract for a named trigger option that can be marked selected or unselected.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Xml.Serialization;
using System.Xml.Schema;


namespace MIRAController.Models
{
    public interface ITriggerType
    {
        String Name { get; set; }
        Boolean Selected { get; set; }
    }

}
