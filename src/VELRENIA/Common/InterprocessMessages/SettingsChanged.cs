/*
 * Empty message whose arrival alone signals that settings have changed.
 */
using System;


namespace VELRENIA.Common.InterprocessMessages
{
    [Serializable]
	public class SettingsChanged
	{
		public SettingsChanged()
		{
		}
	}
}
