/*
 * Builds three symbol records in memory and prints them as an aligned table.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using T5SuitePro;

// Fills a few symbols of a binary image and prints them as a table.
List<SymbolHelper> symbols = new List<SymbolHelper>
{
	new SymbolHelper { Varname = "Ign_map_0!", Start_address = 0x1A3C4, Flash_start_address = 0x5A3C4, Length = 288, Color = Color.Red },
	new SymbolHelper { Varname = "Fuel_map_xaxis!", Start_address = 0x1B000, Flash_start_address = 0x5B000, Length = 32, Color = Color.Green },
	new SymbolHelper { Varname = "Boost_limit", Start_address = 0x1C210, Flash_start_address = 0x5C210, Length = 2 },
};

// The header widths match the rows below: "0x" plus eight hex digits fills a width of 10.
Console.WriteLine($"{"Name",-18} {"Address",10} {"Flash",10} {"Length",7}  Colour");
foreach (SymbolHelper symbol in symbols)
{
	// Boost_limit is given no Color, so its last column shows the Name of the default value.
	Console.WriteLine($"{symbol.Varname,-18} 0x{symbol.Start_address:X8} 0x{symbol.Flash_start_address:X8} {symbol.Length,7}  {symbol.Color.Name}");
}
