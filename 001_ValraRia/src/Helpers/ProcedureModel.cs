using System.Collections.Generic;

namespace ValraRia.Helpers
{
    /// <summary>A stored procedure to call: its (qualified) name and its named parameters.</summary>
    public class ProcedureModel
    {
        public string Name { get; set; }

        public List<ParameterModel> Params { get; set; } = new List<ParameterModel>();
    }

    /// <summary>One named procedure parameter; Label is the parameter name without a prefix.</summary>
    public class ParameterModel
    {
        public string Label { get; set; }

        public object Value { get; set; }
    }
}
