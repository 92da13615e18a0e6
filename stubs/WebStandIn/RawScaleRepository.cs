// Stand-in for the web service, for local runs and tests: the game data repository of ServerSimDataProvider, serving only the item
// level budgets that its strategy smoothing asks for, from the data set's raw scale data; every other member is not served.
using System;
using System.Reflection;
using CyvaRa.Wow;

namespace WebStandIn
{
    public class RawScaleRepository : DispatchProxy
    {
        private DataSet _data;
        private string _version;

        public static IWowDataRepository Create(DataSet data, string version)
        {
            var repo = Create<IWowDataRepository, RawScaleRepository>();
            var proxy = (RawScaleRepository)(object)repo;
            proxy._data = data;
            proxy._version = version;
            return repo;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            if (method.Name != nameof(IRawDataRepository.Budget))
            {
                throw new NotSupportedException($"The stand-in serves no {method.Name}.");
            }
            // The epic budgets of the item level, as the client reads them; slot types outside 0 to 4 yield 0.
            var slotType = (int)args[1];
            var level = _data.RawScaleData(_version, (int)args[0]);
            return level == null || slotType < 0 || slotType > 4 ? 0 : (int)level["Budget"][((int)ItemQualities.Epic).ToString()][slotType];
        }
    }
}
