/*
 * Stand-in for the native Trapeze engine: annotations. A page's annotations are kept as a list and written in
 * the annotation XML that SelvaRen.Annotations.AnnotationXmlHelper reads; a document's annotations are stored
 * beside it, in "<document>.annotations.xml". Part of the plain stand-in in stubs/, not the real engine.
 */
#pragma once
#include "stub.h"
#include <map>

/* The XML element numbers of the kinds of annotation the library inserts (Type1 and Type18 are the helper's). */
enum { TPZ_XML_REDACTION = 1, TPZ_XML_PICTURE = 4, TPZ_XML_RECTANGLE = 18 };

struct Annotation {
    int32_t xmlType = TPZ_XML_RECTANGLE;
    TPZ_WinRect rect = {};
    int32_t backColour = 0, displayBackColour = -1, borderColour = 0, borderWidth = 0;
    std::string text, picture;
    std::string fontName;                       /* the text's font, size (points), style and colour */
    int32_t fontSize = 10, fontStyle = 0, fontColour = 0;
    std::vector<std::string> groups;
    std::string exemptionCodes;                 /* code\0description\0... */
    std::string created, modified;              /* "YYYY-MM-DD hh:mm:ss" UTC, or "" for none */
    int32_t displayMode = 0;                    /* 0 normal, 1 mixed, 2 hidden */
    bool selected = false, selectable = true, hidden = false;
    std::map<std::string, int32_t> properties;
};
typedef std::vector<Annotation> Annotations;

/* The layouts of the structures InsertAnnotation and InsertTrapezeAnnotation take (src/RR_*Annotation.cs). */
struct TPZ_ExemptionCodes { BOOL32 showLine; void *hCodeDescriptionPairs; void *hParentWindow; };
struct TPZ_RectangleRedactionInfo {
    int16_t size; TPZ_WinRect rectangle; int32_t displayBackColour; int32_t flags; void *hBlob; int32_t blobSize;
    TPZ_ExemptionCodes *pExemptionCodes; void *creationTime;
};
struct TPZ_RectangleAnnotationInfo {
    int16_t size, borderStyle; uint16_t borderWidth; int32_t borderColour; uint8_t fontCharacterSet, fontStyle;
    int16_t fontSize; int32_t fontColour; const char *fontName; TPZ_WinRect rectangle; int32_t backColour;
    const char *text; uint8_t redaction; int32_t backStyle, backColour2, sizeLocation, locationBorder, displayBackColour;
    uint8_t rotateWithImage; int16_t rotation; int32_t flags; void *exemptionCodes, *createTime; int32_t imageWidth,
    imageHeight; void *imageResolution; char newPageCharacter;
};
struct TPZ_PictureAnnotationInfo {
    int16_t size, style, orientation; TPZ_WinRect rectangle; const char *filePath; int32_t imageNo; void *hBlob;
    int32_t blobSize; void *exemptionCodes, *creationTime;
};
/* The type codes of those structures. */
enum { TPZ_INSERT_RECTANGLE = 0, TPZ_INSERT_PICTURE = 1, TPZ_INSERT_REDACTION = 2 };
/* A new annotation from one of those structures; false for an unknown type code. */
bool AnnotationFromInfo(int32_t typeCode, const void *info, Annotation &annotation);
/* Code/description pairs without the extra nulls that may end them: "code\0description\0...", "" for none. */
std::string NormalPairs(std::string pairs);
/* The code/description pairs held by a moveable handle. */
std::string PairsOfHandle(void *handle);

/* The annotation XML of a list, as AnnotationXmlHelper.WriteAnnotations lays it out. */
std::string AnnotationsXml(const Annotations &annotations);
/* Reads annotation XML (an <Annotations> element) into a list; false when it is not annotation XML. */
bool ParseAnnotationsXml(const std::string &xml, Annotations &annotations);
/* The store beside a document: each page's annotations, by page number from 1. */
std::map<int32_t, Annotations> LoadAnnotationStore(const std::string &documentPath);
void SaveAnnotationStore(const std::string &documentPath, const std::map<int32_t, Annotations> &pages);

/* The current time for an annotation. */
std::string AnnotationNow();
/* Distinct group names of a list, in order of first use. */
std::vector<std::string> GroupsOf(const Annotations &annotations);
/* Removes the annotations of a group; the number removed. */
int32_t RemoveGroup(Annotations &annotations, const std::string &group);

/* A set of annotations behind a TrapezeAnnotations handle; its first field holds the handle itself, so the
   cell that LoadTrapezeAnnotations returns can be read as a TrapezeAnnotations. */
struct AnnotationSet { AnnotationSet *self; Annotations annotations; };
/* A new registered set holding a copy of the list. */
AnnotationSet *NewAnnotationSet(const Annotations &annotations);
/* The registered set behind a handle, or null. */
AnnotationSet *FindAnnotationSet(void *handle);
/* Unregisters and frees a set. */
void DeleteAnnotationSet(AnnotationSet *set);
/* The size the C# side keeps with a handle: the byte count of its XML, 0 when it is empty. */
int32_t AnnotationSetSize(const AnnotationSet *set);

/* A copy of annotations with their rectangles scaled, for a page drawn at another resolution. */
Annotations ScaledAnnotations(Annotations annotations, double x, double y);
