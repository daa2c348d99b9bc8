/*
 * Builds a per-unit symbol catalog from debug information and from a PE image's export and import
 * tables. LoadSymbols opens a DIA session over a .pdb or an executable and keeps its global scope.
 * Parse then walks that scope compiland by compiland, turns functions, thunks, data and public
 * symbols into entries of a PdbSymbolCache, and raises the caller's managed-code flag along the
 * way. TryReadPeImage reads the image headers straight from the file to report ImageBase and
 * SizeOfImage. When units are split, it also adds an "Exports" unit and a unit for each imported
 * DLL that yields names. All results collect in one sorted map from unit name to caches, which
 * GetSymbols flattens into an array; LoadSymbols must succeed before ReadCompilandsAndCollect, and
 * Dispose releases the DIA objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Dia2Lib;
using System.Collections;
using System.IO;
using DradaVia.PdbSymbolServer;

/// <summary>
/// Holds the DIA data source, session and global scope between LoadSymbols, Parse and Dispose, and
/// owns the unit map that both the debug-info pass and the PE pass add to.
/// </summary>
internal class PdbSymbolLoader : SymbolLoaderBase, IDisposable
{
    /// <summary>
    /// Maps a unit name to every cache recorded under it. The value is a list because several
    /// compilands, or repeated passes, can share one name. No comparer is given, so keys sort by
    /// the default string comparer.
    /// </summary>
    private SortedDictionary<string, List<PdbSymbolCache>> unitblocks;
    /// <summary>
    /// Set by LoadSymbols. Parse uses it for source-file lookups, and Dispose releases it.
    /// </summary>
    private IDiaSession session = null;
    /// <summary>
    /// Root scope that Parse starts from. If LoadSymbols was never called, the first findChildren
    /// in Parse throws, and the outer catch leaves the map unchanged.
    /// </summary>
    private IDiaSymbol global = null;
    /// <summary>
    /// Its only use here is as the byte capacity of the buffer that receives a source file's
    /// checksum.
    /// </summary>
    private const int MAX_FILENAME_LENGTH = 256;
    /// <summary>
    /// Created together with the loader, so a DIA data source exists from construction; LoadSymbols
    /// fills it from one file.
    /// </summary>
    private IDiaDataSource dataSource = new DiaSource();

    /// <summary>
    /// Starts with an empty unit map, so GetSymbolUnits returns an empty map before any pass runs.
    /// </summary>
    internal PdbSymbolLoader()
    {
        SetSymbolUnits(new SortedDictionary<string, List<PdbSymbolCache>>());
    }

    public bool LoadSymbols(string pdb)
    {
        try
        {
            // The extension is compared ignoring case, so "x.PDB" is read as a symbol file.
            // Anything else, such as "x.dll", is treated as an image whose symbols DIA locates
            // with PdbSymbolServerImpl.cachedir as the search path.
            if (0 == String.Compare(Path.GetExtension(pdb), ".pdb", true))
                dataSource.loadDataFromPdb(pdb);
            else
                dataSource.loadDataForExe(pdb, PdbSymbolServerImpl.cachedir, null);
            // The session and its global scope are what Parse needs. Both are set only when every
            // earlier step succeeded.
            dataSource.openSession(out session);
            global = session.globalScope;
        }
        catch (Exception)
        {
            // Any exception releases the DIA objects and turns into a false result instead of
            // propagating.
            this.Dispose();
            return false;
        }
        return true;
    }

    public SortedDictionary<string, List<PdbSymbolCache>> GetSymbolUnits()
    {
        return unitblocks;
    }

    private void SetSymbolUnits(SortedDictionary<string, List<PdbSymbolCache>> value)
    {
        unitblocks = value;
    }

    /// <summary>
    /// Runs the debug-info parse, then forces two full garbage collections. Parse creates many
    /// runtime wrappers for DIA COM objects and never releases them one by one, so the collections
    /// let them be reclaimed.
    /// </summary>
    public void ReadCompilandsAndCollect(ref bool? is_mgd, bool bUnitsNotSplitted = true)
    {
        this.Parse(ref is_mgd, bUnitsNotSplitted);

        GC.Collect();
        GC.Collect();
    }

    /// <summary>
    /// Runs one pass for each compiland and one final pass with no compiland, and stores a
    /// PdbSymbolCache per pass under the compiland's name. is_mgd moves from null to false only
    /// through a compiland-details record. Every other update sets it to true, and nothing turns a
    /// true value back. When bUnitsNotSplitted is false, a symbol whose key is already present in
    /// the same cache is dropped; otherwise it is kept under a numbered key.
    /// </summary>
    private void Parse(ref bool? is_mgd, bool bUnitsNotSplitted = true)
    {
        // Tags are queried in this order on every pass. All symbols of a compiland are therefore
        // collected before its details and environment records fill the cache's Name and Path
        // text.
        SymTagEnum[] symtags =
        {
            SymTagEnum.SymTagFunction,
            SymTagEnum.SymTagThunk,
            SymTagEnum.SymTagData,
            SymTagEnum.SymTagPublicSymbol,
            SymTagEnum.SymTagCompilandDetails,
            SymTagEnum.SymTagCompilandEnv,
        };

        IDiaSymbol parentSym = this.global;
        IDiaEnumSymbols parentCompilands = null;
        try
        {
            parentSym.findChildren(SymTagEnum.SymTagCompiland, null, 0, out parentCompilands);
            // The second enumerator yields one null element, the single slot of a new array. The
            // body treats a null compiland as the global scope and names its unit
            // SymbolsServerConstants.unit_none.
            foreach (IDiaSymbol vCompiland in SymbolHelpers.Concat(parentCompilands.GetEnumerator(), new IDiaSymbol[1].GetEnumerator()))
            {
                PdbSymbolCache ub = new PdbSymbolCache();
                string unitName = vCompiland != null ? vCompiland.name : SymbolsServerConstants.unit_none;
                if (vCompiland != null)
                {
                    // The compiland's own hotpatch and LTCG bits are copied to the cache flags;
                    // the null pass gets neither.
                    ub.Flags |= (vCompiland.isHotpatchable != 0) ? PdbSymbolCache.SymbolFlags.is_hotpatchable : 0;
                    ub.Flags |= (vCompiland.isLTCG != 0) ? PdbSymbolCache.SymbolFlags.is_ltcg : 0;
                }

                foreach (SymTagEnum symtag in symtags)
                {
                    // bStop makes a duplicate key be dropped rather than renamed. It holds when
                    // units are split and during the null-compiland pass.
                    bool bStop = (bUnitsNotSplitted == false) || vCompiland == null;

                    IDiaEnumSymbols enumSymbols = null;
                    try
                    {
                        if (symtag == SymTagEnum.SymTagNull)
                        {
                            if (vCompiland == null)
                            {
                                IDiaEnumTables enumTables;
                                this.session.getEnumTables(out enumTables);
                                foreach (IDiaTable symbol in enumTables)
                                {
                                    enumSymbols = symbol as IDiaEnumSymbols;
                                    if (enumSymbols != null)
                                        break;
                                }
                            }
                            else
                                continue;
                        }

                        // Children are looked up under the compiland, or under the global scope in
                        // the null pass.
                        if (enumSymbols == null)
                            (vCompiland ?? parentSym).findChildren(symtag, null, 0, out enumSymbols);
                        foreach (IDiaSymbol v in enumSymbols)
                        {
                            // Only DuplicateSymbolException is caught per symbol. Any other
                            // exception while reading a symbol ends the whole tag for this pass
                            // through the catch further down, so later symbols of that tag are
                            // lost while those already added stay.
                            try
                            {
                                // Tags that SymTagEnum does not define are skipped before the
                                // cast.
                                if (!SymbolHelpers.IsDefined<SymTagEnum>((int)v.symTag))
                                    continue;

                                switch ((SymTagEnum)v.symTag)
                                {
                                    case SymTagEnum.SymTagCompilandDetails:
                                        {
                                            // Builds multi-line text with one line per compiler
                                            // setting or version and stores it as the cache's
                                            // Name. A later details record in the same compiland
                                            // replaces it. The language and target lines appear
                                            // only when their values are defined in the enums.
                                            StringBuilder sb = new StringBuilder();
                                            if (SymbolHelpers.IsDefined<CV_CFL_LANG>(v.language))
                                                sb.AppendLine(String.Format(
                                                    "Language: {0}", (CV_CFL_LANG)v.language));
                                            if (SymbolHelpers.IsDefined<CV_CPU_TYPE_e>((int)v.platform))
                                                sb.AppendLine(String.Format(
                                                    "Target processor: {0}", (CV_CPU_TYPE_e)v.platform));
                                            sb.AppendLine(String.Format(
                                                "Compiled for edit and continue: {0}", v.editAndContinueEnabled != 0 ? "yes" : "no"));
                                            sb.AppendLine(String.Format(
                                                "Compiled without debugging info: {0}", v.hasDebugInfo == 0 ? "yes" : "no"));
                                            sb.AppendLine(String.Format(
                                                "Compiled with LTCG: {0}", v.isLTCG != 0 ? "yes" : "no"));
                                            sb.AppendLine(String.Format(
                                                "Compiled with /bzalign: {0}", v.isDataAligned == 0 ? "yes" : "no"));
                                            sb.AppendLine(String.Format(
                                                "Managed code present: {0}", v.hasManagedCode != 0 ? "yes" : "no"));
                                            // Combined, so a later native compiland keeps a true
                                            // set by an earlier managed one.
                                            is_mgd = (is_mgd == true) || (v.hasManagedCode != 0);
                                            sb.AppendLine(String.Format(
                                                "Compiled with /GS: {0}", v.hasSecurityChecks != 0 ? "yes" : "no"));
                                            sb.AppendLine(String.Format(
                                                "Compiled with /sdl: {0}", v.isSdl != 0 ? "yes" : "no"));
                                            sb.AppendLine(String.Format(
                                                "Compiled with /hotpatch: {0}", v.isHotpatchable != 0 ? "yes" : "no"));
                                            sb.AppendLine(String.Format(
                                                "Converted by CVTCIL: {0}", v.isCVTCIL != 0 ? "yes" : "no"));
                                            sb.AppendLine(String.Format(
                                                "MSIL module: {0}", v.isMSILNetmodule != 0 ? "yes" : "no"));
                                            sb.AppendLine(String.Format(
                                                "Frontend Version: Major = {0}, Minor = {1}, Build = {2}, QFE = {3}",
                                                v.frontEndMajor, v.frontEndMinor, v.frontEndBuild, v.frontEndQFE));
                                            sb.AppendLine(String.Format(
                                                "Backend Version: Major = {0}, Minor = {1}, Build = {2}, QFE = {3}",
                                                v.backEndMajor, v.backEndMinor, v.backEndBuild, v.backEndQFE));
                                            sb.AppendLine(String.Format(
                                                "Version string: {0}", v.compilerName));

                                            ub.Name = sb.ToString();
                                        } break;
                                    case SymTagEnum.SymTagCompilandEnv:
                                        // Each environment record appends one "name = value" line,
                                        // ending in a newline, to Path.
                                        ub.Path += v.name + " = " + v.value.ToString() + Environment.NewLine;
                                        break;
                                    case SymTagEnum.SymTagThunk:
                                        {
                                            // Thunks are keyed by their name plus the text of
                                            // their address, so two thunks with the same name at
                                            // different addresses get distinct keys. An empty name
                                            // skips the symbol.
                                            Thunk thunk = new Thunk();
                                            if (SymbolHelpers.IsNullOrEmpty(v.name))
                                                continue;

                                            thunk.address.rva = v.relativeVirtualAddress;
                                            thunk.address.seg = v.addressSection;
                                            thunk.address.offset = v.addressOffset;
                                            thunk.name = String.Format("{0} {1}", v.name, thunk.address.ToString());

                                            // The target address is stored on the thunk but plays
                                            // no part in its key.
                                            thunk.target_address.rva = v.targetRelativeVirtualAddress;
                                            thunk.target_address.seg = v.targetSection;
                                            thunk.target_address.offset = v.targetOffset;

                                            // A key already in this cache raises
                                            // DuplicateSymbolException carrying the new symbol,
                                            // which the catch after the switch handles.
                                            if (ub.Symbols.ContainsKey(thunk.name))
                                                throw new DuplicatedSymbol.DuplicateSymbolException()
                                                {
                                                    Duplicate = thunk
                                                };
                                            ub.Symbols.Add(thunk.name, thunk);
                                        } break;
                                    case SymTagEnum.SymTagFunction:
                                        {
                                            Function function = new Function();
                                            function.name = v.name;
                                            if (SymbolHelpers.IsNullOrEmpty(function.name))
                                                continue;

                                            function.address.rva = v.relativeVirtualAddress;
                                            function.address.seg = v.addressSection;
                                            function.address.offset = v.addressOffset;

                                            // Undecoration uses a fixed flag set. If that yields
                                            // nothing, undecoratedName is used, and if that is
                                            // empty too, the decorated name; since the name was
                                            // checked above, the key is never empty.
                                            v.get_undecoratedNameEx(0x386u, out function.undecorated_name);
                                            if (SymbolHelpers.IsNullOrEmpty(function.undecorated_name))
                                                function.undecorated_name = SymbolHelpers.NullIfEmpty(v.undecoratedName) ?? function.name;

                                            function.source_filename = v.sourceFileName;
                                            function.length = v.length;
                                            // Calling conventions outside CV_call_e fall back to
                                            // CV_CALL_NEAR_C. A CLR calling convention marks the
                                            // module as managed.
                                            function.calling_convention = SymbolHelpers.EnsureValue<CV_call_e>(v.callingConvention, CV_call_e.CV_CALL_NEAR_C);
                                            if (function.calling_convention == CV_call_e.CV_CALL_CLRCALL)
                                                is_mgd = true;

                                            // Each nonzero DIA property below sets its matching
                                            // Function flag on top of the flags of a new Function.
                                            if (v.constructor != 0)
                                                function.flags |= Function.Flags.is_constructor;
                                            if (v.isConstructorVirtualBase != 0)
                                                function.flags |= Function.Flags.is_constructor_virtual_base;
                                            if (v.hasAlloca != 0)
                                                function.flags |= Function.Flags.has_alloca;
                                            if (v.hasSetJump != 0)
                                                function.flags |= Function.Flags.has_setjmp;
                                            if (v.hasLongJump != 0)
                                                function.flags |= Function.Flags.has_longjmp;
                                            if (v.hasInlAsm != 0)
                                                function.flags |= Function.Flags.has_inlasm;
                                            if (v.hasEH != 0)
                                                function.flags |= Function.Flags.has_eh;
                                            if (v.hasEHa != 0)
                                                function.flags |= Function.Flags.has_eha;
                                            if (v.inlSpec != 0)
                                                function.flags |= Function.Flags.is_inline;
                                            if (v.hasSEH != 0)
                                                function.flags |= Function.Flags.has_seh;
                                            if (v.isSdl != 0)
                                                function.flags |= Function.Flags.is_sdl;
                                            if (v.isNaked != 0)
                                                function.flags |= Function.Flags.is_naked;
                                            if (v.hasSecurityChecks != 0)
                                                function.flags |= Function.Flags.has_gschecks;
                                            if (v.strictGSCheck != 0)
                                                function.flags |= Function.Flags.has_strict_gschecks;
                                            if (v.isSafeBuffers != 0)
                                                function.flags |= Function.Flags.is_safebuffers;
                                            if (v.noStackOrdering != 0)
                                                function.flags |= Function.Flags.no_stack_ordering;
                                            if (v.hasManagedCode != 0)
                                            {
                                                function.flags |= Function.Flags.has_managed_code;
                                                is_mgd = true;
                                            }
                                            // MSIL, a netmodule, or a location in metadata only
                                            // raise is_mgd; they set no function flag.
                                            if (v.msil != 0 || v.isMSILNetmodule != 0 || v.locationType == (uint)LocationType.LocInMetaData)
                                                is_mgd = true;
                                            if (v.intro != 0)
                                                function.flags |= Function.Flags.is_virtual;
                                            if (v.compilerGenerated != 0)
                                                function.flags |= Function.Flags.is_compiler_generated;

                                            // Access values outside CV_access_e become CV_none.
                                            function.access = SymbolHelpers.EnsureValue<CV_access_e>(v.access, CV_access_e.CV_none);

                                            // collect the names of the parameters
                                            IDiaEnumSymbols enumRefParameterType = null;
                                            try
                                            {

                                                // Parameters are the SymTagData children whose
                                                // dataKind is DataIsParam and that have a name.
                                                // They are joined as "a, b, c". If the enumeration
                                                // fails, @params keeps its prior value.
                                                v.findChildren(SymTagEnum.SymTagData, null, 0, out enumRefParameterType);

                                                StringBuilder sbParams = new StringBuilder();
                                                foreach (IDiaSymbol param in enumRefParameterType)
                                                {
                                                    if (param.dataKind == (uint)DataKind.DataIsParam && !SymbolHelpers.IsNullOrEmpty(param.name))
                                                    {

                                                        if (sbParams.Length > 0)
                                                        {
                                                            sbParams.Append(", ");
                                                        }
                                                        sbParams.Append(param.name);
                                                    }

                                                }
                                                function.@params = sbParams.ToString();

                                            }
                                            catch (Exception)
                                            {

                                            }

                                            // Functions are keyed by undecorated name, so
                                            // overloads that undecorate to the same text collide
                                            // and go through duplicate handling.
                                            if (ub.Symbols.ContainsKey(function.undecorated_name))
                                                throw new DuplicatedSymbol.DuplicateSymbolException()
                                                {
                                                    Duplicate = function
                                                };
                                            ub.Symbols.Add(function.undecorated_name, function);
                                        } break;
                                    case SymTagEnum.SymTagData:
                                        {
                                            Data data = new Data();
                                            data.name = v.name;
                                            if (SymbolHelpers.IsNullOrEmpty(data.name))
                                                continue;

                                            data.address.rva = v.relativeVirtualAddress;
                                            data.address.seg = v.addressSection;
                                            data.address.offset = v.addressOffset;
                                            // The undecorated name falls back to the raw name and
                                            // serves as the key.
                                            data.undecorated_name = SymbolHelpers.NullIfEmpty(v.undecoratedName) ?? data.name;

                                            // An undefined dataKind stays DataIsUnknown and
                                            // data.kind is not assigned. Only globals, static
                                            // members, static locals, file statics and constants
                                            // get past the switch; locals, parameters, members and
                                            // unknown kinds are skipped.
                                            DataKind kind = DataKind.DataIsUnknown;
                                            if (SymbolHelpers.IsDefined<DataKind>(v.dataKind))
                                            {
                                                kind = (DataKind)v.dataKind;
                                                data.kind = kind.ToString();
                                            }
                                            switch (kind)
                                            {
                                                case DataKind.DataIsGlobal:
                                                case DataKind.DataIsStaticMember:
                                                case DataKind.DataIsStaticLocal:
                                                case DataKind.DataIsFileStatic:
                                                case DataKind.DataIsConstant:
                                                    break;
                                                default:
                                                    continue;
                                            }

                                            data.length = v.length;
                                            // Only constant and TLS locations add a flag. Other
                                            // locations, defined or not, leave location unchanged.
                                            if (SymbolHelpers.IsDefined<LocationType>(v.locationType))
                                                switch ((LocationType)v.locationType)
                                                {
                                                    case LocationType.LocIsConstant:
                                                        data.location |= Data.Location.Const;
                                                        break;
                                                    case LocationType.LocIsTLS:
                                                        data.location |= Data.Location.TLS;
                                                        break;
                                                }

                                            // The type text comes from GetDataType and is empty
                                            // when the type is missing or cannot be rendered.
                                            data.type = GetDataType(v.type, data.location.HasFlag(Data.Location.Const));

                                            if (ub.Symbols.ContainsKey(data.undecorated_name))
                                                throw new DuplicatedSymbol.DuplicateSymbolException()
                                                {
                                                    Duplicate = data
                                                };
                                            ub.Symbols.Add(data.undecorated_name, data);
                                        } break;
                                    case SymTagEnum.SymTagPublicSymbol:
                                        {
                                            // Public symbols keep an address and length but no
                                            // type. The undecorated name, falling back to the raw
                                            // one, is the key.
                                            PublicSymbol publicsymbol = new PublicSymbol();
                                            publicsymbol.name = v.name;
                                            if (SymbolHelpers.IsNullOrEmpty(publicsymbol.name))
                                                continue;

                                            publicsymbol.address.rva = v.relativeVirtualAddress;
                                            publicsymbol.address.seg = v.addressSection;
                                            publicsymbol.address.offset = v.addressOffset;
                                            publicsymbol.undecorated_name = SymbolHelpers.NullIfEmpty(v.undecoratedName) ?? publicsymbol.name;
                                            publicsymbol.length = v.length;

                                            if (ub.Symbols.ContainsKey(publicsymbol.undecorated_name))
                                                throw new DuplicatedSymbol.DuplicateSymbolException()
                                                {
                                                    Duplicate = publicsymbol
                                                };
                                            ub.Symbols.Add(publicsymbol.undecorated_name, publicsymbol);
                                        } break;
                                    case SymTagEnum.SymTagBlock:
                                        break;
                                    case SymTagEnum.SymTagLabel:
                                        break;
                                    case SymTagEnum.SymTagAnnotation:
                                        break;
                                    default:
                                        break;
                                }
                            }
                            catch (DuplicatedSymbol.DuplicateSymbolException dup)
                            {
                                // A duplicate is dropped when bStop is set. Otherwise it goes in
                                // under the base key plus a counter that all copies of that name
                                // share. If "f" exists, the next copies are stored as "f (1)" and
                                // "f (2)", and the first entry holds the shared Stat.
                                if (bStop)
                                    continue;
                                // Any failure here, such as the numbered key already being
                                // present, drops the duplicate silently.
                                try
                                {
                                    DuplicatedSymbol ds = dup.Duplicate;
                                    string name = ds.name;
                                    if (ds is UndecoratedSymbol)
                                        name = ((UndecoratedSymbol)ds).undecorated_name;
                                    DuplicatedSymbol orgdup =
                                        ((DuplicatedSymbol)ub.Symbols[name]);
                                    if (bUnitsNotSplitted)
                                    {
                                        // same name is already exists
                                        if (orgdup.dupstat == null)
                                            orgdup.dupstat = new DuplicatedSymbol.Stat();
                                        ds.dupstat = orgdup.dupstat;
                                        ds.dupstat.count++;
                                        name = String.Format("{0} ({1})", name, ds.dupstat.count);

                                        ub.Symbols.Add(name, ds);
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // A pass that yielded no symbols is discarded, even if details or environment text
                // were read for it. Source files are looked up only for kept units of real
                // compilands.
                if (ub.Symbols.Count != 0)
                {
                    if (vCompiland != null)
                    {
                        IDiaEnumSourceFiles enumFiles = null;
                        try
                        {
                            // Lists the compiland's source files. Any failure keeps the files
                            // gathered so far and still stores the unit.
                            session.findFile(vCompiland, null, 0, out enumFiles);
                            foreach (IDiaSourceFile v in enumFiles)
                            {
                                DradaVia.PdbSymbolServer.File srcfile = new DradaVia.PdbSymbolServer.File();
                                srcfile.filename = v.fileName;
                                // Only checksum types 1 and 2 are recognized, as MD5 and SHA1; any
                                // other value records no checksum.
                                switch (v.checksumType)
                                {
                                    case 1:
                                        srcfile.checksum_type = DradaVia.PdbSymbolServer.File.ChecksumType.MD5;
                                        break;
                                    case 2:
                                        srcfile.checksum_type = DradaVia.PdbSymbolServer.File.ChecksumType.SHA1;
                                        break;
                                    default:
                                        srcfile.checksum_type = DradaVia.PdbSymbolServer.File.ChecksumType.None;
                                        break;
                                }
                                if (srcfile.checksum_type != DradaVia.PdbSymbolServer.File.ChecksumType.None)
                                {
                                    byte[] byteArr = new byte[MAX_FILENAME_LENGTH];
                                    uint resultLength = 0;
                                    // DIA copies the checksum into the fixed buffer, which is then
                                    // trimmed to the reported length, so a 16-byte MD5 becomes a
                                    // 16-element array. A zero length leaves checksum unset.
                                    v.get_checksum((uint)byteArr.Length, out resultLength, out byteArr[0]);
                                    if (resultLength > 0)
                                    {
                                        Array.Resize(ref byteArr, (int)resultLength);
                                        srcfile.checksum = byteArr;
                                    }
                                }
                                // Files is created only when it is null, on the first source file.
                                if (ub.Files == null)
                                    ub.Files = new LinkedList<DradaVia.PdbSymbolServer.File>();
                                ub.Files.AddLast(srcfile);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Every symbol in the cache, numbered duplicates included, is stamped with the
                    // unit name.
                    foreach (KeyValuePair<string, Symbol> s in ub.Symbols)
                        s.Value.unitname = unitName;

                    // Caches with the same unit name accumulate in one list instead of replacing
                    // each other.
                    if (GetSymbolUnits().ContainsKey(unitName))
                        GetSymbolUnits()[unitName].Add(ub);
                    else
                        GetSymbolUnits()[unitName] = new List<PdbSymbolCache> { ub };
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Renders a DIA type as C-like text, recursing through pointer and array element types.
    /// Qualifiers precede the name for non-pointer types, while pointers put them after the star,
    /// so a const pointer to int gives "int * const" and a pointer to const int gives "const int
    /// *". A missing type or any exception yields an empty string. A nameless named type, or a
    /// pointer or array whose element text is empty, yields "?".
    /// </summary>
    static string GetDataType(IDiaSymbol vType, bool isConst = false)
    {

        if (vType == null)
            return "";
        try
        {
            StringBuilder sbType = new StringBuilder();
            SymTagEnum typeSymTag = (SymTagEnum)vType.symTag;
            // The undecorated name is preferred, with the plain name as fallback.
            string typeName = SymbolHelpers.NullIfEmpty(vType.undecoratedName) ?? vType.name;

            if (typeSymTag != SymTagEnum.SymTagPointerType)
            {
                if (vType.constType != 0)
                    sbType.Append("const ");
                if (vType.volatileType != 0)
                    sbType.Append("volatile ");
                if (vType.unalignedType != 0)
                    sbType.Append("__unaligned ");
            }
            switch (typeSymTag)
            {
                case SymTagEnum.SymTagUDT:
                    {
                        if (SymbolHelpers.IsNullOrEmpty(typeName))
                            return "?";
                        // An undefined UdtKind becomes UdtTaggedUnion, which adds no keyword, so
                        // only the name follows the qualifiers.
                        switch (SymbolHelpers.EnsureValue<UdtKind>(vType.udtKind, UdtKind.UdtTaggedUnion))
                        {
                            case UdtKind.UdtClass:
                                sbType.Append("class ");
                                break;
                            case UdtKind.UdtInterface:
                                sbType.Append("interface ");
                                break;
                            case UdtKind.UdtStruct:
                                sbType.Append("struct ");
                                break;
                            case UdtKind.UdtUnion:
                                sbType.Append("union ");
                                break;
                        }
                        sbType.Append(typeName);
                        break;
                    }
                case SymTagEnum.SymTagEnum:
                    {
                        if (SymbolHelpers.IsNullOrEmpty(typeName))
                            return "?";
                        sbType.Append(typeName);
                        break;
                    }
                case SymTagEnum.SymTagFunction:
                    {
                        if (SymbolHelpers.IsNullOrEmpty(typeName))
                            return "?";
                        sbType.Append("function ");
                        sbType.Append(typeName);
                        break;
                    }
                case SymTagEnum.SymTagPointerType:
                    {
                        // The element type is rendered without this pointer's qualifiers, which
                        // are appended after the star or ampersand.
                        string typeDef = GetDataType(vType.type);
                        if (SymbolHelpers.IsNullOrEmpty(typeDef))
                            return "?";
                        sbType.Append(typeDef);
                        sbType.Append(vType.reference != 0 ? " &" : " *");
                        if (vType.constType != 0)
                            sbType.Append(" const");
                        if (vType.volatileType != 0)
                            sbType.Append(" volatile");
                        if (vType.unalignedType != 0)
                            sbType.Append(" __unaligned");
                        break;
                    }
                case SymTagEnum.SymTagArrayType:
                    {
                        string typeDef = GetDataType(vType.type);
                        if (SymbolHelpers.IsNullOrEmpty(typeDef))
                            return "?";
                        sbType.Append(typeDef);
                        // Bounds come from dimension children first; bounds 0 and 9 give
                        // "int[0..9]". If that throws, custom-type children are listed in
                        // brackets. If that also throws, count is printed in hex, and as a last
                        // resort the total length divided by the element length, so 40 / 4 gives
                        // "[0xa]". A zero element length divides by 1.
                        try
                        {
                            uint rank = vType.rank;
                            IDiaEnumSymbols enumDimens = null;
                            vType.findChildren(SymTagEnum.SymTagDimension, null, 0, out enumDimens);
                            foreach (IDiaSymbol dimen in enumDimens)
                            {
                                sbType.Append("[");
                                string lower_bound = GetSymbolName(dimen.lowerBound);
                                string upper_bound = GetSymbolName(dimen.upperBound);
                                if (!SymbolHelpers.IsNullOrEmpty(lower_bound) && !SymbolHelpers.IsNullOrEmpty(upper_bound))
                                {
                                    sbType.Append(lower_bound);
                                    sbType.Append("..");
                                    sbType.Append(upper_bound);
                                }
                                sbType.Append("]");
                            }
                        }
                        catch (Exception)
                        {
                            try
                            {
                                IDiaEnumSymbols enumTypes = null;
                                vType.findChildren(SymTagEnum.SymTagCustomType, null, 0, out enumTypes);
                                foreach (IDiaSymbol dimen in enumTypes)
                                {
                                    sbType.Append("[");
                                    sbType.Append(GetDataType(dimen));
                                    sbType.Append("]");
                                }
                            }
                            catch (Exception)
                            {
                                try
                                {
                                    sbType.AppendFormat("[0x{0:x}]", vType.count);
                                }
                                catch (Exception)
                                {
                                    sbType.AppendFormat("[0x{0:x}]", vType.length / (vType.type.length != 0 ? vType.type.length : 1));
                                }
                            }
                        }
                        break;
                    }
                case SymTagEnum.SymTagBaseType:
                    {
                        // Int and UInt are named by byte length: 1 char, 2 short, 4 int, 8
                        // __int64, with "unsigned " first for UInt, so a 4-byte UInt gives
                        // "unsigned int". Any other length empties the whole result, qualifiers
                        // included. Float accepts only 4 and 8 bytes.
                        switch (SymbolHelpers.EnsureValue<BasicType>(vType.baseType, BasicType.btNoType))
                        {
                            case BasicType.btUInt:
                            case BasicType.btInt:
                                {
                                    if (vType.baseType == (uint)BasicType.btUInt)
                                        sbType.Append("unsigned ");
                                    switch (vType.length)
                                    {
                                        case 1:
                                            sbType.Append("char");
                                            break;
                                        case 2:
                                            sbType.Append("short");
                                            break;
                                        case 4:
                                            sbType.Append("int");
                                            break;
                                        case 8:
                                            sbType.Append("__int64");
                                            break;
                                        default:
                                            return "";
                                    }
                                } break;
                            case BasicType.btFloat:
                                switch (vType.length)
                                {
                                    case 4:
                                        sbType.Append("float");
                                        break;
                                    case 8:
                                        sbType.Append("double");
                                        break;
                                    default:
                                        return "";
                                }
                                break;
                            case BasicType.btVoid:
                                sbType.Append("void");
                                break;
                            case BasicType.btChar:
                                sbType.Append("char");
                                break;
                            case BasicType.btWChar:
                                sbType.Append("wchar_t");
                                break;
                            case BasicType.btChar8:
                                sbType.Append("signed char");
                                break;
                            case BasicType.btChar8u:
                                sbType.Append("unsigned char");
                                break;
                            case BasicType.btBCD:
                                sbType.Append("<BCD>");
                                break;
                            case BasicType.btBool:
                                sbType.Append("bool");
                                break;
                            case BasicType.btShort:
                                sbType.Append("short");
                                break;
                            case BasicType.btUShort:
                                sbType.Append("unsigned short");
                                break;
                            case BasicType.btLong:
                                sbType.Append("long");
                                break;
                            case BasicType.btULong:
                                sbType.Append("unsigned long");
                                break;
                            case BasicType.btInt8:
                                sbType.Append("__int8");
                                break;
                            case BasicType.btInt16:
                                sbType.Append("__int16");
                                break;
                            case BasicType.btInt32:
                                sbType.Append("__int32");
                                break;
                            case BasicType.btInt64:
                                sbType.Append("__int64");
                                break;
                            case BasicType.btInt128:
                                sbType.Append("__int128");
                                break;
                            case BasicType.btUInt8:
                                sbType.Append("unsigned __int8");
                                break;
                            case BasicType.btUInt16:
                                sbType.Append("unsigned __int16");
                                break;
                            case BasicType.btUInt32:
                                sbType.Append("unsigned __int32");
                                break;
                            case BasicType.btUInt64:
                                sbType.Append("unsigned __int64");
                                break;
                            case BasicType.btUInt128:
                                sbType.Append("unsigned __int128");
                                break;
                            case BasicType.btCurrency:
                                sbType.Append("<currency>");
                                break;
                            case BasicType.btDate:
                                sbType.Append("<date>");
                                break;
                            case BasicType.btVariant:
                                sbType.Append("VARIANT");
                                break;
                            case BasicType.btComplex:
                                sbType.Append("<complex>");
                                break;
                            case BasicType.btBit:
                                sbType.Append("<bit>");
                                break;
                            case BasicType.btBSTR:
                                sbType.Append("BSTR");
                                break;
                            case BasicType.btHresult:
                                sbType.Append("HRESULT");
                                break;
                            // Base types not listed, including btNoType from an undefined value,
                            // add nothing, which leaves only the qualifiers.
                            default:
                                break;
                        }
                    } break;
                case SymTagEnum.SymTagTypedef:
                    {
                        if (SymbolHelpers.IsNullOrEmpty(typeName))
                            return "?";
                        sbType.Append("typedef ");
                        sbType.Append(typeName);
                    } break;

                // These tags throw, and the catch below turns that into an empty string, the same
                // result as any type that cannot be rendered.
                case SymTagEnum.SymTagCustomType:
                case SymTagEnum.SymTagData:
                    throw new InvalidOperationException();
            }
            // Tags with no case return just the qualifier prefix, which may be empty.
            return sbType.ToString();
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Names an array bound. A constant data symbol prints its value, such as 9; anything else
    /// prints its undecorated name, then its name, then "?" when both are empty.
    /// </summary>
    static string GetSymbolName(IDiaSymbol vSymbol)
    {
        if (vSymbol.symTag == (uint)SymTagEnum.SymTagData &&
            vSymbol.locationType == (uint)LocationType.LocIsConstant)
            return vSymbol.value.ToString();
        return SymbolHelpers.NullIfEmpty(vSymbol.undecoratedName) ?? SymbolHelpers.NullIfEmpty(vSymbol.name) ?? "?";
    }

    /// <summary>
    /// Gathers the symbol sequence of every cache in every unit and passes them to
    /// SymbolHelpers.MergeSorted. The predicate is true when the second key sorts before the first,
    /// ignoring case. The merged pairs are then reduced to their Symbol values.
    /// </summary>
    public Symbol[] GetSymbols()
    {
        List<IEnumerable<KeyValuePair<string, Symbol>>> list = new List<IEnumerable<KeyValuePair<string, Symbol>>>();
        foreach (var kv in GetSymbolUnits())
            foreach (var v in kv.Value)
                list.Add(v.Symbols);

        KeyValuePair<string, Symbol>[] arr =
            SymbolHelpers.MergeSorted<KeyValuePair<string, Symbol>>(
                (first, second) => String.Compare(second.Key, first.Key, true) < 0, list.ToArray()).ToArray();

        Symbol[] r = new Symbol[arr.Length];
        for (int i = 0; i < r.Length; i++)
            r[i] = arr[i].Value;
        return r;
    }

    /// <summary>
    /// Hands all three DIA references to SymbolHelpers.ReleaseComObjects by reference. LoadSymbols
    /// also calls this when loading fails.
    /// </summary>
    public void Dispose()
    {
        SymbolHelpers.ReleaseComObjects(ref dataSource, ref session, ref global);
    }

    /// <summary>
    /// Opens the file read-only and parses it as a PE image; any exception, from opening to
    /// parsing, returns false. ImageBase and ImageSize are assigned as soon as the optional header
    /// is read, so a false result can still leave them set.
    /// </summary>
    public bool TryReadPeImage(string exe, bool bUnitsNotSplitted, ref ulong? ImageBase, ref ulong? ImageSize)
    {
        try
        {
            using (Stream strm = new FileStream(exe, FileMode.Open, FileAccess.Read))
            using (BinaryReader br = new BinaryReader(strm))
            {
                this.LoadExeFromFile(br, bUnitsNotSplitted, ref ImageBase, ref ImageSize);
                return true;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    void LoadExeFromFile(BinaryReader br, bool bUnitsNotSplitted, ref ulong? ImageBase, ref ulong? ImageSize)
    {
        br.BaseStream.Seek(0, SeekOrigin.Begin);
        IMAGE_DOS_HEADER _dos_header = ReadStructure<IMAGE_DOS_HEADER>(br);
        // The DOS header must carry the expected magic value; its e_lfanew then gives the file
        // offset of the NT signature.
        if (_dos_header.e_magic != 0x5A4D)
            throw new InvalidOperationException("File is not a portable executable.");
        br.BaseStream.Seek(_dos_header.e_lfanew, SeekOrigin.Begin);
        IMAGE_NT_HEADERS _nt_headers = new IMAGE_NT_HEADERS();
        _nt_headers.Signature = ReadStructure<UInt32>(br);
        if (_nt_headers.Signature != 0x4550)
            throw new InvalidOperationException("Invalid portable executable signature in NT header.");
        // After this read the stream sits at the optional header, which the generic reader below
        // consumes without seeking, so nothing may move the stream in between.
        _nt_headers.FileHeader = ReadStructure<IMAGE_FILE_HEADER>(br);

        // When this characteristics bit is set, the optional header is read with the 32-bit
        // layout, otherwise with the 64-bit one. The choice also fixes the width of import lookup
        // entries.
        if ((_nt_headers.FileHeader.Characteristics & 0x0100) == 0x0100)
        {
            this.LoadExeFromFile_IMAGE_OPTIONAL_HEADER<IMAGE_OPTIONAL_HEADER32>(br, bUnitsNotSplitted, ref _dos_header, ref _nt_headers, ref ImageBase, ref ImageSize);
        }
        else
        {
            this.LoadExeFromFile_IMAGE_OPTIONAL_HEADER<IMAGE_OPTIONAL_HEADER64>(br, bUnitsNotSplitted, ref _dos_header, ref _nt_headers, ref ImageBase, ref ImageSize);
        }
    }

    /// <summary>
    /// T is one of the two optional-header layouts. Fields are read through dynamic because both
    /// types use the same names with different widths; ImageBase is uint in one and ulong in the
    /// other.
    /// </summary>
    void LoadExeFromFile_IMAGE_OPTIONAL_HEADER<T>(BinaryReader br, bool bUnitsNotSplitted, ref IMAGE_DOS_HEADER _dos_header, ref IMAGE_NT_HEADERS _nt_headers, ref ulong? ImageBase, ref ulong? ImageSize)
    {
        T opt_ex_hdr = ReadStructure<T>(br);

        ImageBase = ((dynamic)opt_ex_hdr).ImageBase;
        ImageSize = ((dynamic)opt_ex_hdr).SizeOfImage;

        // With units not split, only ImageBase and ImageSize are wanted, so the export and import
        // tables stay unread.
        if (bUnitsNotSplitted)
            return;

        // A header whose directory count is not 16 throws, so TryReadPeImage returns false and no
        // export or import units are added.
        if (((dynamic)opt_ex_hdr).NumberOfRvaAndSizes != 16)
            throw new InvalidOperationException("Invalid number of data directories in NT header");
        IMAGE_DATA_DIRECTORY vIMAGE_DIRECTORY_ENTRY_EXPORT =
            ((dynamic)opt_ex_hdr).DataDirectory[(int)ImageDirectoryEntry.IMAGE_DIRECTORY_ENTRY_EXPORT];
        IMAGE_DATA_DIRECTORY vIMAGE_DIRECTORY_ENTRY_IMPORT =
            ((dynamic)opt_ex_hdr).DataDirectory[(int)ImageDirectoryEntry.IMAGE_DIRECTORY_ENTRY_IMPORT];

        // calculate the file offset of the section headers
        uint section_headers_offset = _dos_header.e_lfanew
            + (uint)Marshal.SizeOf(_nt_headers.Signature.GetType())
            + (uint)Marshal.SizeOf(typeof(IMAGE_FILE_HEADER))
            + _nt_headers.FileHeader.SizeOfOptionalHeader;

        // The section table follows the 4-byte signature, the 20-byte file header and
        // SizeOfOptionalHeader bytes; e_lfanew 0x80 with a 0xE0-byte optional header gives 0x178.
        // The section holding each directory is loaded whole, and null means no section holds that
        // RVA.
        uint export_section_headeraddress;
        byte[] export_sectionData = ReadSectionFromVirtualAddress(br, ref _nt_headers, section_headers_offset, vIMAGE_DIRECTORY_ENTRY_EXPORT.VirtualAddress, out export_section_headeraddress);

        uint import_section_headeraddress;
        byte[] import_sectionData = ReadSectionFromVirtualAddress(br, ref _nt_headers, section_headers_offset, vIMAGE_DIRECTORY_ENTRY_IMPORT.VirtualAddress, out import_section_headeraddress);

        // Exports are parsed only when the directory has a size and its section was found. Any
        // failure inside drops every export.
        if (vIMAGE_DIRECTORY_ENTRY_EXPORT.Size > 0 && export_sectionData != null)
        {
            try
            {
                IMAGE_EXPORT_DIRECTORY exp_dir = ReadStructure<IMAGE_EXPORT_DIRECTORY>(export_sectionData, vIMAGE_DIRECTORY_ENTRY_EXPORT.VirtualAddress - export_section_headeraddress);

                // This cap bounds the name tables read below at 16384 entries. Exceeding it throws,
                // the catch swallows it, and no export unit is recorded.
                const uint shouldnt_be_more_than = 0x4000u;
                // Only entries that have both an address and a name are counted, so 12 functions
                // and 10 names give 10 exports.
                uint Number_Of_Exports = Math.Min(exp_dir.NumberOfFunctions, exp_dir.NumberOfNames);
                if (Number_Of_Exports > shouldnt_be_more_than)
                    throw new Exception("Too many exported functions!");

                // All three tables are read from the section that holds the export directory. If
                // one lies elsewhere, the read throws and the catch skips all exports.
                // The name ordinals index the whole address table.
                uint[] functions = ReadArray<uint>(export_sectionData, exp_dir.NumberOfFunctions, exp_dir.AddressOfFunctions - export_section_headeraddress);
                ushort[] ordinals = ReadArray<ushort>(export_sectionData, Number_Of_Exports, exp_dir.AddressOfNameOrdinals - export_section_headeraddress);
                uint[] names = ReadArray<uint>(export_sectionData, Number_Of_Exports, exp_dir.AddressOfNames - export_section_headeraddress);

                string[] name_of_exp_fncs = new string[Number_Of_Exports];
                // A name that cannot be read, such as one outside the export section, becomes
                // empty instead of aborting the table.
                for (uint i = 0; i < Number_Of_Exports; i++)
                    try
                    {
                        name_of_exp_fncs[i] = ReadNullTerminatedString(export_sectionData, names[i] - export_section_headeraddress);
                    }
                    catch (Exception)
                    {
                        name_of_exp_fncs[i] = "";
                    }

                PdbSymbolCache ub = new PdbSymbolCache();
                string exports_label = "Exports";
                for (uint i = 0; i < Number_Of_Exports; i++)
                {
                    try
                    {
                        ExportSymbol exp_fnc = new ExportSymbol();
                        // Ordinals index the address table, and the displayed ordinal adds Base:
                        // name "Init" with ordinal index 2 and Base 1 gives "Init @ 3", and an
                        // unnamed entry gives "@ 3". An ordinal past the table throws, and only
                        // that entry is skipped. For repeated names, the first is kept.
                        exp_fnc.address.rva = functions[ordinals[i]];
                        exp_fnc.name = name_of_exp_fncs[i] + (name_of_exp_fncs[i].Length > 0 ? " @ " : "@ ") + (ordinals[i] + exp_dir.Base).ToString();
                        exp_fnc.unitname = exports_label;
                        if (!ub.Symbols.ContainsKey(exp_fnc.name))
                            ub.Symbols[exp_fnc.name] = exp_fnc;
                    }
                    catch (Exception)
                    {
                    }
                }

                // The export cache is stored even when it ends up with no symbols, unlike the
                // import caches below.
                if (GetSymbolUnits().ContainsKey(exports_label))
                    GetSymbolUnits()[exports_label].Add(ub);
                else
                    GetSymbolUnits()[exports_label] = new List<PdbSymbolCache> { ub };
            }
            catch (Exception)
            {
            }
        }

        // Descriptors are read in sequence from the directory start until one has a zero Name or
        // FirstThunk. Any exception ends the scan but keeps the DLL units already stored.
        if (vIMAGE_DIRECTORY_ENTRY_IMPORT.Size > 0 && import_sectionData != null)
        {
            try
            {
                UInt32 import_index = 0;
                // Lookup entries are as wide as ImageBase: 4 bytes in PE32, 8 in PE32+.
                uint entry_size = (uint)Marshal.SizeOf(typeof(T).GetField("ImageBase").FieldType);

                while (true)
                {
                    // Descriptors are 20 bytes apart, so the third (index 2) sits 40 bytes past
                    // the directory RVA, after that RVA is turned into a section index.
                    IMAGE_IMPORT_DESCRIPTOR imp_dsc = ReadStructure<IMAGE_IMPORT_DESCRIPTOR>(import_sectionData,
                        vIMAGE_DIRECTORY_ENTRY_IMPORT.VirtualAddress - import_section_headeraddress
                        + import_index * (uint)Marshal.SizeOf(typeof(IMAGE_IMPORT_DESCRIPTOR)));

                    if (imp_dsc.Name == 0 || imp_dsc.FirstThunk == 0)
                        break;

                    // The DLL name is read from the import directory's section, so a name stored
                    // in another section throws and ends the import scan.
                    string name_of_dll = ReadNullTerminatedString(import_sectionData,
                        imp_dsc.Name - import_section_headeraddress);

                    PdbSymbolCache ub = new PdbSymbolCache();
                    // The unit name is the shared imports label followed by the DLL name.
                    string imports_label = SymbolsServerConstants.imports_label + name_of_dll;

                    // Names come from the table at Characteristics when it is set, otherwise from
                    // the address table itself. Either table is read from the import directory's
                    // section.
                    UInt32 _index = (imp_dsc.Characteristics != 0 ? imp_dsc.Characteristics : imp_dsc.FirstThunk) - import_section_headeraddress;
                    UInt32 address = imp_dsc.FirstThunk;
                    while (true)
                    {
                        // An entry's low 4 bytes are read. A zero entry ends this DLL's list.
                        UInt32 iordinal_or_name = ReadStructure<UInt32>(import_sectionData, _index);
                        if (iordinal_or_name == 0)
                            break;

                        uint iins_addr;
                        // Each entry is treated as the RVA of a hint/name record, and the section
                        // holding that record is read again from the file. If no section holds it,
                        // the rest of this DLL's entries are skipped.
                        byte[] iin_sectionData = ReadSectionFromVirtualAddress(br, ref _nt_headers, section_headers_offset, iordinal_or_name, out iins_addr);
                        if (iin_sectionData == null)
                            break;

                        iordinal_or_name -= iins_addr;
                        UInt16 hint = ReadStructure<UInt16>(iin_sectionData, iordinal_or_name);
                        // The record starts with a 2-byte hint, so the name is read two bytes past
                        // its start.
                        string name_of_func = ReadNullTerminatedString(iin_sectionData, iordinal_or_name + 2);
                        ImportSymbol imp_fnc = new ImportSymbol();
                        // The recorded address is the RVA of the address-table slot. It advances
                        // by the entry's width alongside _index.
                        imp_fnc.address.rva = address;
                        // The name joins function and DLL, as in "Open @ lib.dll". Of identical
                        // names, the first is kept.
                        imp_fnc.name = name_of_func + " @ " + name_of_dll;
                        imp_fnc.unitname = imports_label;
                        if (!ub.Symbols.ContainsKey(imp_fnc.name))
                            ub.Symbols[imp_fnc.name] = imp_fnc;
                        _index += entry_size;
                        address += entry_size;
                    }

                    // A DLL that yielded no names adds no unit.
                    if (ub.Symbols.Count > 0)
                    {
                        if (GetSymbolUnits().ContainsKey(imports_label))
                            GetSymbolUnits()[imports_label].Add(ub);
                        else
                            GetSymbolUnits()[imports_label] = new List<PdbSymbolCache> { ub };
                    }

                    import_index++;
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Scans the section table at section_headers_offset for the section whose range
    /// [VirtualAddress, VirtualAddress + VirtualSize) holds address, and returns its raw bytes.
    /// section_headeraddress is set to that section's VirtualAddress, so callers subtract it to
    /// turn an RVA into an index. For example, with a section at 0x2000, RVA 0x2150 becomes index
    /// 0x150. Address 0, no match, or any exception returns null.
    /// </summary>
    private static byte[] ReadSectionFromVirtualAddress(BinaryReader br,
        ref IMAGE_NT_HEADERS image_nt_headers, uint section_headers_offset, uint address, out uint section_headeraddress)
    {
        section_headeraddress = 0;
        try
        {
            br.BaseStream.Seek(section_headers_offset, SeekOrigin.Begin);
            // The stream is positioned at the table once. Each header read advances it by one
            // entry, and a match seeks away to the raw data.
            for (int i = 0; i < image_nt_headers.FileHeader.NumberOfSections; i++)
            {
                IMAGE_SECTION_HEADER vSection_header = ReadStructure<IMAGE_SECTION_HEADER>(
                    br.ReadBytes(Marshal.SizeOf(typeof(IMAGE_SECTION_HEADER))), 0);
                if (address != 0 && vSection_header.VirtualAddress <= address &&
                    address < vSection_header.VirtualAddress + vSection_header.Misc.VirtualSize)
                {
                    section_headeraddress = vSection_header.VirtualAddress;
                    br.BaseStream.Seek(vSection_header.PointerToRawData, SeekOrigin.Begin);
                    // Only SizeOfRawData bytes are returned. An index past them, such as a
                    // zero-filled tail counted only in VirtualSize, makes the readers below throw.
                    return br.ReadBytes((int)vSection_header.SizeOfRawData);
                }
            }
        }
        catch (Exception){}
        return null;
    }

    private static T ReadStructure<T>(BinaryReader br)
    {
        // Reads exactly the marshalled size of T from the current position. A short read at end of
        // stream leaves too few bytes, and the array overload then throws.
        return ReadStructure<T>(br.ReadBytes(Marshal.SizeOf(typeof(T))), 0);
    }

    private static T ReadStructure<T>(byte[] pBytes, uint offset = 0)
    {
        // The bound check uses 64-bit arithmetic, so a wrapped offset cannot pass. Callers pass an
        // RVA minus the section base; an RVA below the base, such as 0x1F00 with base 0x2000,
        // wraps to 0xFFFFFF00 and throws here.
        if ((uint)pBytes.Length < (ulong)offset + (uint)Marshal.SizeOf(typeof(T)))
            throw new IndexOutOfRangeException();

        // The array is pinned so its address stays fixed while PtrToStructure copies from it. The
        // handle is freed in finally even when marshalling throws.
        GCHandle pinnedBytes = GCHandle.Alloc(pBytes, GCHandleType.Pinned);
        try
        {
            return (T)Marshal.PtrToStructure(pinnedBytes.AddrOfPinnedObject() + (int)offset, typeof(T));
        }
        finally
        {
            pinnedBytes.Free();
        }
    }

    private static T[] ReadArray<T>(byte[] pBytes, uint count, uint offset = 0)
    {
        // The same check covers count consecutive elements, so 3 uints at offset 8 need at least
        // 20 bytes. Elements are then copied one by one at a stride equal to the marshalled
        // element size.
        if ((uint)pBytes.Length < (ulong)offset + (uint)Marshal.SizeOf(typeof(T)) * (ulong)count)
            throw new IndexOutOfRangeException();

        GCHandle pinnedBytes = GCHandle.Alloc(pBytes, GCHandleType.Pinned);
        try
        {
            T[] arr = new T[count];
            for (uint i = 0; i < count; i++)
                arr[i] = (T)Marshal.PtrToStructure(pinnedBytes.AddrOfPinnedObject() + (int)offset + (int)i * Marshal.SizeOf(typeof(T)), typeof(T));
            return arr;
        }
        finally
        {
            pinnedBytes.Free();
        }
    }

    private static string ReadNullTerminatedString(byte[] pBytes, uint offset = 0)
    {
        if ((uint)pBytes.Length < offset)
            throw new IndexOutOfRangeException();

        // The string runs from offset up to the first zero byte. With no zero, or with offset
        // equal to the length, IndexOf returns -1 and this throws. Bytes 41 42 00 at offset 0 give
        // a two-character string, decoded as ANSI.
        int terminator = Array.IndexOf<byte>(pBytes, 0, (int)offset);
        if (terminator < 0)
            throw new IndexOutOfRangeException();

        GCHandle pinnedBytes = GCHandle.Alloc(pBytes, GCHandleType.Pinned);
        try
        {
            return Marshal.PtrToStringAnsi(pinnedBytes.AddrOfPinnedObject() + (int)offset, terminator - (int)offset);
        }
        finally
        {
            pinnedBytes.Free();
        }
    }

    /// <summary>
    /// One data-directory entry, 8 bytes when marshalled: an RVA and a byte size. A zero Size makes
    /// the loader skip that table.
    /// </summary>
    [Serializable]
    public struct IMAGE_DATA_DIRECTORY
    {
        public uint VirtualAddress;
        public uint Size;
    }

    /// <summary>
    /// Marshals to 64 bytes with e_lfanew at offset 60, because SizeConst inlines both reserved
    /// arrays. Only e_magic and e_lfanew are read.
    /// </summary>
    [Serializable]
    public struct IMAGE_DOS_HEADER
    {
        public ushort e_magic;
        public ushort e_cblp;
        public ushort e_cp;
        public ushort e_crlc;
        public ushort e_cparhdr;
        public ushort e_minalloc;
        public ushort e_maxalloc;
        public ushort e_ss;
        public ushort e_sp;
        public ushort e_csum;
        public ushort e_ip;
        public ushort e_cs;
        public ushort e_lfarlc;
        public ushort e_ovno;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public ushort[] e_res1;
        public ushort e_oemid;
        public ushort e_oeminfo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public ushort[] e_res2;
        public uint e_lfanew;
    }

    /// <summary>
    /// Export directory header, 40 bytes. Its Address fields are RVAs that the loader turns into
    /// indexes into the export section.
    /// </summary>
    [Serializable]
    private struct IMAGE_EXPORT_DIRECTORY
    {
        public uint Characteristics;
        public uint TimeDateStamp;
        public ushort MajorVersion;
        public ushort MinorVersion;
        public uint Name;
        public uint Base;
        public uint NumberOfFunctions;
        public uint NumberOfNames;
        public uint AddressOfFunctions;
        public uint AddressOfNames;
        public uint AddressOfNameOrdinals;
    }

    /// <summary>
    /// File header, 20 bytes. NumberOfSections bounds the section scan, SizeOfOptionalHeader
    /// locates the section table, and Characteristics picks the optional-header layout.
    /// </summary>
    [Serializable]
    public struct IMAGE_FILE_HEADER
    {
        public ushort Machine;
        public ushort NumberOfSections;
        public uint TimeDateStamp;
        public uint PointerToSymbolTable;
        public uint NumberOfSymbols;
        public ushort SizeOfOptionalHeader;
        public ushort Characteristics;
    }

    /// <summary>
    /// Import descriptor, 20 bytes. The loader reads Characteristics as the lookup table RVA, and
    /// the array ends at an entry whose Name or FirstThunk is zero.
    /// </summary>
    [Serializable]
    private struct IMAGE_IMPORT_DESCRIPTOR
    {
        public uint Characteristics;
        public uint TimeDateStamp;
        public uint ForwarderChain;
        public uint Name;
        public uint FirstThunk;
    }

    /// <summary>
    /// Holds only the signature and file header. The optional header is read separately into one of
    /// the two layouts.
    /// </summary>
    [Serializable]
    public struct IMAGE_NT_HEADERS
    {
        public uint Signature;
        public IMAGE_FILE_HEADER FileHeader;
    }

    /// <summary>
    /// 32-bit layout, 224 bytes when marshalled, with BaseOfData and a 4-byte ImageBase and 4-byte
    /// stack and heap sizes.
    /// </summary>
    [Serializable]
    public struct IMAGE_OPTIONAL_HEADER32
    {
        public ushort Magic;
        public byte MajorLinkerVersion;
        public byte MinorLinkerVersion;
        public uint SizeOfCode;
        public uint SizeOfInitializedData;
        public uint SizeOfUninitializedData;
        public uint AddressOfEntryPoint;
        public uint BaseOfCode;
        public uint BaseOfData;
        public uint ImageBase;
        public uint SectionAlignment;
        public uint FileAlignment;
        public ushort MajorOperatingSystemVersion;
        public ushort MinorOperatingSystemVersion;
        public ushort MajorImageVersion;
        public ushort MinorImageVersion;
        public ushort MajorSubsystemVersion;
        public ushort MinorSubsystemVersion;
        public uint Win32VersionValue;
        public uint SizeOfImage;
        public uint SizeOfHeaders;
        public uint CheckSum;
        public ushort Subsystem;
        public ushort DllCharacteristics;
        public uint SizeOfStackReserve;
        public uint SizeOfStackCommit;
        public uint SizeOfHeapReserve;
        public uint SizeOfHeapCommit;
        public uint LoaderFlags;
        public uint NumberOfRvaAndSizes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public IMAGE_DATA_DIRECTORY[] DataDirectory;
    }

    /// <summary>
    /// 64-bit layout, 240 bytes when marshalled. It has no BaseOfData, and ImageBase and the stack
    /// and heap sizes are 8 bytes; its field names match the 32-bit layout, so dynamic access works
    /// for both.
    /// </summary>
    [Serializable]
    public struct IMAGE_OPTIONAL_HEADER64
    {
        public ushort Magic;
        public byte MajorLinkerVersion;
        public byte MinorLinkerVersion;
        public uint SizeOfCode;
        public uint SizeOfInitializedData;
        public uint SizeOfUninitializedData;
        public uint AddressOfEntryPoint;
        public uint BaseOfCode;
        public ulong ImageBase;
        public uint SectionAlignment;
        public uint FileAlignment;
        public ushort MajorOperatingSystemVersion;
        public ushort MinorOperatingSystemVersion;
        public ushort MajorImageVersion;
        public ushort MinorImageVersion;
        public ushort MajorSubsystemVersion;
        public ushort MinorSubsystemVersion;
        public uint Win32VersionValue;
        public uint SizeOfImage;
        public uint SizeOfHeaders;
        public uint CheckSum;
        public ushort Subsystem;
        public ushort DllCharacteristics;
        public ulong SizeOfStackReserve;
        public ulong SizeOfStackCommit;
        public ulong SizeOfHeapReserve;
        public ulong SizeOfHeapCommit;
        public uint LoaderFlags;
        public uint NumberOfRvaAndSizes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public IMAGE_DATA_DIRECTORY[] DataDirectory;
    }

    /// <summary>
    /// Section table entry, 40 bytes, with the name as an inline 8-character field. VirtualAddress
    /// and Misc.VirtualSize give the RVA range that ReadSectionFromVirtualAddress tests.
    /// </summary>
    [Serializable]
    public struct IMAGE_SECTION_HEADER
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string Name;
        public Misc Misc;
        public uint VirtualAddress;
        public uint SizeOfRawData;
        public uint PointerToRawData;
        public uint PointerToRelocations;
        public uint PointerToLinenumbers;
        public ushort NumberOfRelocations;
        public ushort NumberOfLinenumbers;
        public uint Characteristics;
    }

    /// <summary>
    /// Indexes into DataDirectory; the loader uses only the export and import entries.
    /// </summary>
    [Serializable]
    private enum ImageDirectoryEntry : ushort
    {
        IMAGE_DIRECTORY_ENTRY_ARCHITECTURE = 7,
        IMAGE_DIRECTORY_ENTRY_BASERELOC = 5,
        IMAGE_DIRECTORY_ENTRY_BOUND_IMPORT = 11,
        IMAGE_DIRECTORY_ENTRY_COM_DESCRIPTOR = 14,
        IMAGE_DIRECTORY_ENTRY_DEBUG = 6,
        IMAGE_DIRECTORY_ENTRY_DELAY_IMPORT = 13,
        IMAGE_DIRECTORY_ENTRY_EXCEPTION = 3,
        IMAGE_DIRECTORY_ENTRY_EXPORT = 0,
        IMAGE_DIRECTORY_ENTRY_GLOBALPTR = 8,
        IMAGE_DIRECTORY_ENTRY_IAT = 12,
        IMAGE_DIRECTORY_ENTRY_IMPORT = 1,
        IMAGE_DIRECTORY_ENTRY_LOAD_CONFIG = 10,
        IMAGE_DIRECTORY_ENTRY_RESOURCE = 2,
        IMAGE_DIRECTORY_ENTRY_SECURITY = 4,
        IMAGE_DIRECTORY_ENTRY_TLS = 9,
    }

    /// <summary>
    /// Union of two names for the same 4 bytes at offset 0; the loader reads it as VirtualSize.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Explicit)]
    public struct Misc
    {
        [FieldOffset(0)]
        public uint PhysicalAddress;
        [FieldOffset(0)]
        public uint VirtualSize;
    }
}
