/*
 * Holds a list of parameters, copied into a bindable collection, plus a flag and the callback that
 * reports which parameter the user selects.
 */
using System;
using System.Collections.ObjectModel;
using ZalsaRio.Models;

namespace ZalsaRio.ViewModels
{
	public class ParameterSelectViewModel : BaseViewModel
	{
		public Action<Parameter> OnParameterSelected;
		public bool IsDeviceSelect;

		public ObservableCollection<Parameter> ItemsList { get; set; } = new ObservableCollection<Parameter>();

		public ParameterSelectViewModel(bool isDeviceSelect, System.Collections.Generic.List<Parameter> parameters,
			Action<Parameter> OnParameterSelected)
		{
			IsDeviceSelect = isDeviceSelect;

			foreach (var parameter in parameters)
				ItemsList.Add(parameter);

			this.OnParameterSelected = OnParameterSelected;
		}
	}
}
