// Stand-in for the SolidWorks interop assemblies (SolidWorks.Interop.sldworks and
// SolidWorks.Interop.swconst), which no package registry serves. Only the interfaces, members and
// enum values the add-in names are declared here; the in-memory application in Application.cs
// implements them.
using System;

namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        IModelDoc2 IActiveDoc2 { get; }
        object ActiveDoc { get; }
        int GetProcessID();
        bool GetUserPreferenceToggle(int userPreferenceToggle);
        void SetUserPreferenceToggle(int userPreferenceToggle, bool onFlag);
        string GetUserPreferenceStringValue(int userPreference);
        object GetDocumentDependencies2(string document, bool traverseFlag, bool searchFlag, bool addReadOnlyInfo);
        object GetOpenDocumentByName(string documentName);
        IModelDoc2 OpenDoc6(string fileName, int type, int options, string configuration, ref int errors, ref int warnings);
        object NewDocument(string templateName, int paperSize, double width, double height);
        void CloseDoc(string name);
        int SendMsgToUser2(string message, int icon, int buttons);
    }

    public interface IModelDoc2
    {
        int GetType();
        IModelDocExtension Extension { get; }
        object GetConfigurationNames();
        object GetActiveConfiguration();
        void SetSaveFlag();
        bool DeleteCustomInfo(string fieldName);
        bool DeleteCustomInfo2(string configuration, string fieldName);
        bool AddCustomInfo3(string configuration, string fieldName, int fieldType, string fieldValue);
        string GetPathName();
        string GetTitle();
        string get_CustomInfo2(string configuration, string fieldName);
        object FirstFeature();
        bool ShowConfiguration2(string configurationName);
        object InsertNote(string text);
        void ViewZoomtofit2();
    }

    public interface IModelDocExtension
    {
        CustomPropertyManager get_CustomPropertyManager(string configName);
        bool SaveAs(string name, int version, int options, object exportData, ref int errors, ref int warnings);
    }

    public interface CustomPropertyManager
    {
        object GetNames();
        bool Get4(string fieldName, bool useCached, out string valOut, out string resolvedValOut);
        int GetType2(string fieldName);
        int Delete2(string fieldName);
        int Add3(string fieldName, int fieldType, string fieldValue, int overwriteExisting);
        int Set2(string fieldName, string fieldValue);
    }

    public interface IConfiguration
    {
        string Name { get; }
    }

    public interface Configuration : IConfiguration { }

    public interface AssemblyDoc
    {
        object GetComponents(bool toplevelOnly);
    }

    public interface Component2
    {
        bool IsSuppressed();
        object GetModelDoc2();
    }

    public interface PartDoc
    {
        bool ExportToDWG2(string filePath, string modelName, int action, bool exportToSingleFile, object alignment, bool isXDirFlipped, bool isYDirFlipped, int sheetMetalOptions, object views);
    }

    public interface IPartDoc
    {
        object GetPartBox(bool noSubFeatures);
    }

    public interface IDrawingDoc
    {
        object GetCurrentSheet();
        bool Create1stAngleViews(string modelName);
        object InsertModelAnnotations3(int source, int types, bool allViews, bool duplicateDims, bool hiddenFeatureDims, bool usePlacementInSketch);
    }

    public interface Sheet
    {
        bool SetScale(double numerator, double denominator, bool firstAngle, bool useSheetScale);
    }

    public interface INote
    {
        object GetAnnotation();
    }

    public interface IAnnotation
    {
        bool SetPosition2(double x, double y, double z);
    }

    public interface IFeature
    {
        string GetTypeName2();
        object GetNextFeature();
    }

    public interface ICommandManager
    {
        CommandTab GetCommandTab(int documentType, string title);
        bool RemoveCommandTab(CommandTab tab);
    }

    public interface CommandTab
    {
        string Name { get; }
    }

    public interface ISketch { }

    public interface ISketchSegment { }
}

namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }

    /// <summary>
    /// Only the unknown, yes/no and text types are declared here; SOLIDWORKS also defines number,
    /// double and date property types.
    /// </summary>
    public enum swCustomInfoType_e { swCustomInfoUnknown = 0, swCustomInfoYesOrNo = 11, swCustomInfoText = 30 }

    public enum swCustomInfoAddResult_e { swCustomInfoAddResult_AddedOrChanged = 0, swCustomInfoAddResult_MismatchAgainstExistingType = 2, swCustomInfoAddResult_MismatchAgainstExistingValue = 3 }

    public enum swCustomInfoSetResult_e { swCustomInfoSetResult_OK = 0, swCustomInfoSetResult_NotPresent = 1 }

    /// <summary>
    /// Two options are declared here; SOLIDWORKS also has swCustomPropertyReplaceValue.
    /// </summary>
    public enum swCustomPropertyAddOption_e { swCustomPropertyOnlyIfNew = 0, swCustomPropertyDeleteAndAdd = 1 }

    public enum swDwgPaperSizes_e { swDwgPaperA3size = 8 }

    public enum swImportModelItemsSource_e { swImportModelItemsFromEntireModel = 0 }

    [Flags]
    public enum swOpenDocOptions_e { swOpenDocOptions_Silent = 1, swOpenDocOptions_ReadOnly = 2 }

    [Flags]
    public enum swSaveAsOptions_e { swSaveAsOptions_Silent = 1, swSaveAsOptions_Copy = 2 }

    public enum swSaveAsVersion_e { swSaveAsCurrentVersion = 0 }

    public enum swUserPreferenceStringValue_e { swDefaultTemplateDrawing = 10 }

    public enum swUserPreferenceToggle_e { swDXFDontShowMap = 196 }
}
