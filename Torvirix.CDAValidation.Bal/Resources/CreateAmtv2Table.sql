INSERT INTO tbl_conceptqry (code, codesystem, codesystemname, codesystemversion, displayName, referenceSet, caseSensitive, mapTarget)
SELECT DISTINCT r.REFERENCEDCOMPONENTID, '1.2.36.1.2001.1004.100', 'Australian Medicines Terminology (AMT) v2', '#version#', d.TERM, r.RefSet, d.INITIALCAPITALSTATUS, r.TARGETCOMPONENTID
FROM #tablename# r INNER JOIN Descriptions d ON d.CONCEPTID = r.REFERENCEDCOMPONENTID
