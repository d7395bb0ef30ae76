INSERT INTO tbl_conceptqry (code, codesystem, codesystemname, codesystemversion, displayName, referenceSet, caseSensitive, mapTarget)
SELECT DISTINCT r.REFERENCEDCOMPONENTID, '2.16.840.1.113883.6.96', 'SNOMED CT-AU', '#version#', d.TERM, r.RefSet, CASE WHEN d.CASESIGNIFICANCEID = '900000000000017005' THEN '1' ELSE '0' END, r.MAPTARGET
FROM #tablename# r INNER JOIN Descriptions d ON d.CONCEPTID = r.REFERENCEDCOMPONENTID INNER JOIN Language l ON l.REFERENCEDCOMPONENTID = d.ID
