/*
 * Declares the read and write contract for a store of modules, compilation units, function units
 * and artifacts, with no implementation here. Lookups go by numeric id, by name, path or hash, or
 * by a parent id, and each entity type can list its artifacts. Links between entities are added
 * through separate link objects rather than set on the entities themselves.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace SmvAccessor
{
    public interface ISmvAccessor
    {
        Module GetModule(int moduleId);
        /// <summary>
        /// An omitted dateTime arrives as default(DateTime), which is DateTime.MinValue, so an
        /// implementation cannot tell an omitted value from an explicit MinValue.
        /// </summary>
        Module GetModuleByName(string name, DateTime dateTime = default(DateTime), bool getByLastModified = false);
        Module GetModuleByHash(string hash);
        IEnumerable<Module> GetAllModules();
        IEnumerable<Module> SearchModules(string searchText);
        IEnumerable<Artifact> GetArtifactsForModule(Module moduleObject);
        /// <summary>
        /// Calling this with no argument passes null for modules.
        /// </summary>
        void PrintModuleStatistics(IEnumerable<Module> modules = null);

        IEnumerable<CompilationUnit> GetCompilationUnitsByModuleId(int moduleId);
        CompilationUnit GetCompilationUnit(int compilationUnitId);
        /// <summary>
        /// A string argument picks this overload and an int picks the one above, since the two
        /// differ only in the first parameter's type.
        /// </summary>
        CompilationUnit GetCompilationUnit(string compilationUnitPath, DateTime dateTime = default(DateTime), bool getByLastModified = false);
        IEnumerable<Artifact> GetArtifactsForCompilationUnit(CompilationUnit compilationUnit);

        FunctionUnit GetFunctionUnit(int functionUnitId);
        FunctionUnit GetFunctionUnitByPureName(string pureName, DateTime dateTime = default(DateTime), bool getByLastModified = false);
        FunctionUnit GetFunctionUnitByOrigName(string origName, DateTime dateTime = default(DateTime), bool getByLastModified = false);
        IEnumerable<FunctionUnit> GetFunctionUnitsByModuleId(int moduleId);
        IEnumerable<FunctionUnit> GetFunctionUnitsByCompilationUnitId(int compilationUnitId);
        IEnumerable<Artifact> GetArtifactsForFunctionUnit(FunctionUnit functionUnit);

        /// <summary>
        /// Module, CompilationUnit, FunctionUnit and Artifact each get insert, update and delete,
        /// and all return void, so callers get no id or status back from them.
        /// </summary>
        void InsertModule(Module moduleObject);
        void UpdateModule(Module moduleObject);
        void DeleteModule(Module moduleObject);

        /// <summary>
        /// The six link types declared below have only an insert method, with no update or delete.
        /// </summary>
        void InsertModuleCompilationUnit(ModuleCompilationUnit moduleCompilationUnit);
        void InsertModuleFunctionUnit(ModuleFunctionUnit moduleFunctionUnit);
        void InsertModuleArtifact(ModuleArtifact moduleArtifact);

        void InsertCompilationUnit(CompilationUnit compilationUnit);
        void UpdateCompilationUnit(CompilationUnit compilationUnit);
        void DeleteCompilationUnit(CompilationUnit compilationUnit);

        void InsertCompilationUnitFunctionUnit(CompilationUnitFunctionUnit compilationUnitFunctionUnit);
        void InsertCompilationUnitArtifact(CompilationUnitArtifact compilationUnitArtifact);

        void InsertFunctionUnit(FunctionUnit functionUnit);
        void UpdateFunctionUnit(FunctionUnit functionUnit);
        void DeleteFunctionUnit(FunctionUnit functionUnit);

        void InsertFunctionUnitArtifact(FunctionUnitArtifact functionUnitArtifact);

        void InsertArtifact(Artifact artifact);
        void UpdateArtifact(Artifact artifact);
        void DeleteArtifact(Artifact artifact);
    }
}
