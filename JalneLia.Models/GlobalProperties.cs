/*
 * Holds an Id and a set of named string properties whose keys are matched regardless of case.
 */
using System.Collections.Generic;
using JalneLia.Models.Interfaces;

namespace JalneLia.Models
{
   public class GlobalProperties : IDataModel
   {
      public int Id { get; set; }

      public Dictionary<string, string> Properties { get; set; } 
         = new Dictionary<string, string>(System.StringComparer.InvariantCultureIgnoreCase);
   }
}
