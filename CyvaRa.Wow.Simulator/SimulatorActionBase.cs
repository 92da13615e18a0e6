/*
 * Abstract contract each simulator action implements: CanExecute, optionally for a pet task, plus
 * Execute and Reset.
 */
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator
{
	internal abstract class SimulatorActionBase
	{
		public abstract bool CanExecute(PetInstanceTask pet = null);
		public abstract void Execute();
		public abstract void Reset();
	}
}
