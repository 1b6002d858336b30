/*
 * Dictionary from string to string with only a default constructor added.
 */
using System;
using System.Collections.Generic;

public class Properties : Dictionary<String,String> {

	public Properties() : base() {}
}
