namespace WpdConverter.Core.Conversion;

// CONTRACT STUB — owner: conversion service (issue 4). Returns null on success, else the error text.
public static class LibreOfficeConverter
{
    public static string? FindSoffice() => throw new NotImplementedException();

    public static Task<string?> ConvertAsync(string inputPath, string outputPath, OutputFormat format,
        CancellationToken cancellationToken) => throw new NotImplementedException();
}
