/*
 * Returns a node found by code or, failing that, finds or creates a chain of folder nodes per
 * application and returns the last one. The chain is a department folder chosen from the actor's
 * roles, the actor's own folder under it, a folder for the current year and one for the current
 * month. Each level's id comes from GuidUtils.GenerateGuidFromString on a code that extends its
 * parent's code. Each level is looked up by that id before it is built with
 * NodeUtils.CreateDefaultNode and saved. All dependencies are handed to the base NodeService, and
 * the fields keep copies of them.
 */
using System.Collections.Generic;
using System.Linq;
using GALREVAN.Framework.Business;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Nodes.Interceptors;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.FileManagementService.Models.NodeBases;
using GALREVAN.Framework.Common;
using System.Threading.Tasks;
using System;

namespace GALREVAN.News.Business;

public class NewsNodeService : NodeService
{
    private readonly INodeRepository _nodeRepository;
    private readonly IPermissionValidatorResolver _permissionValidatorResolver;
    private readonly IWorkContentService _workContentService;
    private readonly IFileRepository _fileRepository;

    /// <summary>
    /// Protected so derived services can reach the same interceptor lists the base receives.
    /// </summary>
    protected readonly IEnumerable<INodeBeforeSavedInterceptor> _nodeBeforeSavedInterceptors;
    protected readonly IEnumerable<INodeAfterSavedInterceptor> _nodeAfterSavedInterceptors;
    protected readonly IEnumerable<INodeAfterDeletedInterceptor> _nodeAfterDeletedInterceptors;
    protected readonly IEnumerable<INodeBeforeDeletedInterceptor> _nodeBeforeDeletedInterceptors;

    public NewsNodeService(FileSettings fileSettings, INodeRepository nodeRepository, IWorkContentService workContentService, IFileRepository fileRepository, IPermissionValidatorResolver permissionValidatorResolver, IEnumerable<INodeBeforeSavedInterceptor> nodeBeforeSavedInterceptors, IEnumerable<INodeAfterSavedInterceptor> nodeAfterSavedInterceptors, IEnumerable<INodeAfterDeletedInterceptor> nodeAfterDeletedInterceptors, IEnumerable<INodeBeforeDeletedInterceptor> nodeBeforeDeletedInterceptors) : base(fileSettings, nodeRepository, workContentService, fileRepository, permissionValidatorResolver, nodeBeforeSavedInterceptors, nodeAfterSavedInterceptors, nodeAfterDeletedInterceptors, nodeBeforeDeletedInterceptors)
    {
        _nodeRepository = nodeRepository;
        _permissionValidatorResolver = permissionValidatorResolver;
        _workContentService = workContentService;
        _fileRepository = fileRepository;
        _nodeBeforeSavedInterceptors = nodeBeforeSavedInterceptors;
        _nodeAfterSavedInterceptors = nodeAfterSavedInterceptors;
        _nodeAfterDeletedInterceptors = nodeAfterDeletedInterceptors;
        _nodeBeforeDeletedInterceptors = nodeBeforeDeletedInterceptors;
    }

    /// <summary>
    /// Returns early when a node with model.Code exists; otherwise missing levels are created
    /// top-down, so a parent is saved before its child refers to its id.
    /// </summary>
    public override async Task<NodeFullResponseModel?> CreateNodeByCodeIfNotExist(Guid applicationId, NodeCreateIfNotExistRequestModel model, RequestUser actor)
    {
        // Two role codes share each department folder code; a role not listed here does not pick a
        // department.
        IDictionary<string, string> roleCodeMapFolders = new Dictionary<string, string>()
        {
            {"TPPV_PHONG_KINHTE", "PHONG_KINHTE"},
            {"PV_PHONG_KINHTE", "PHONG_KINHTE"},
            {"TPPV_PHONG_VANXA", "PHONG_VANXA"},
            {"PV_PHONG_VANXA", "PHONG_VANXA"},
            {"TPPV_PHONG_CHINHTRI_BANDOC", "PHONG_CHINHTRI_BANDOC"},
            {"PV_PHONG_CHINHTRI_BANDOC", "PHONG_CHINHTRI_BANDOC"}
        };
        // Display names for the department nodes; a code missing here gets the fallback name set
        // below.
        IDictionary<string, string> departmentCodeMapName = new Dictionary<string, string>()
        {
            {"PHONG_KINHTE", "Phòng Kinh Tế"},
            {"PHONG_VANXA", "Phòng Văn Xã"},
            {"PHONG_CHINHTRI_BANDOC", "Phòng Chính trị - Bạn Đọc"}
        };

        // Check exists
        var node = await FindByCodeAsync(applicationId, model.Code);
        if (node != null)
        {
            return node;
        }

        // Role map folderName
        var rolePhongBanCode = actor.ListRoles.FirstOrDefault(x => roleCodeMapFolders.ContainsKey(x)) ?? "Default";

        if (!roleCodeMapFolders.TryGetValue(rolePhongBanCode, out var folderRoleCode))
        {
            folderRoleCode = "PHONG_MAC_DINH";
        }

        //create node if not exist
        var nodeRepresentPhong = new NodeEntity();

        // For the department "PHONG_KINHTE" the seed string is
        // "Default-{applicationId}-PHONG_KINHTE"; each lower level uses the same
        // "Default-{applicationId}-" prefix with its own code.
        var phongNodeId = GuidUtils.GenerateGuidFromString($"Default-{applicationId}-{folderRoleCode}");
        var nodePhongFind = await FindAsync(applicationId, phongNodeId);

        if (nodePhongFind == null)
        {
            if (!departmentCodeMapName.TryGetValue(folderRoleCode, out var phongname))
            {
                phongname = "Phòng mặc định";
            }
            // The department node gets no parent id, unlike the three lower levels, which pass
            // their parent's id as the third argument.
            nodeRepresentPhong = NodeUtils.CreateDefaultNode(applicationId,
                phongNodeId,
                folderRoleCode,
                phongname,
                actor.UserId);
            SetValueNodeEntity(nodeRepresentPhong, model);
            await SaveAsync(applicationId, nodeRepresentPhong, actor);
        }
        else
        {
            nodeRepresentPhong = nodePhongFind.AutoMap<NodeFullResponseModel, NodeEntity>();
        }

        var nodeRepresentUser = new NodeEntity();
        // The user code chains the department code and UserName, as in "PHONG_KINHTE-" + UserName,
        // so the same user under two departments gets two folders.
        var userNodeCode = folderRoleCode + "-" + actor.UserName;
        var userNodeName = actor.FullName;
        var userNodeId = GuidUtils.GenerateGuidFromString($"Default-{applicationId}-{userNodeCode}");
        var nodeUserFind = await FindAsync(applicationId, userNodeId);
        if (nodeUserFind == null)
        {
            nodeRepresentUser = NodeUtils.CreateDefaultNode(applicationId,
                userNodeId,
                phongNodeId,
                userNodeCode,
                userNodeName,
                actor.UserId);
            SetValueNodeEntity(nodeRepresentUser, model);
            await SaveAsync(applicationId, nodeRepresentUser, actor);
        }
        else
        {
            nodeRepresentUser = nodeUserFind.AutoMap<NodeFullResponseModel, NodeEntity>();
        }

        // Local server time decides the year and month, so the month folder switches at local
        // midnight on the month's first day.
        var today = DateTime.Now;

        var nodeYear = new NodeEntity();
        var userYearCode = userNodeCode + "-" + today.Year;
        var userYearName = today.Year.ToString();
        var userYearId = GuidUtils.GenerateGuidFromString($"Default-{applicationId}-{userYearCode}");

        var nodeYearFind = await FindAsync(applicationId, userYearId);
        if (nodeYearFind == null)
        {
            nodeYear = NodeUtils.CreateDefaultNode(applicationId,
                userYearId,
                userNodeId,
                userYearCode,
                userYearName,
                actor.UserId);
            SetValueNodeEntity(nodeYear, model);
            await SaveAsync(applicationId, nodeYear, actor);
        }
        else
        {
            nodeYear = nodeYearFind.AutoMap<NodeFullResponseModel, NodeEntity>();
        }

        var nodeMonth = new NodeEntity();
        // Padding keeps month codes at two digits; month 3 gives the code suffix "-03" and the
        // name "<year>-03".
        var monthOfNow = today.Month.ToString().PadLeft(2, '0');
        var userMonthCode = userYearCode + "-" + monthOfNow;
        var userMonthName = today.Year + "-" + monthOfNow;
        var userMonthId = GuidUtils.GenerateGuidFromString($"Default-{applicationId}-{userMonthCode}");
        var nodeMonthFind = await FindAsync(applicationId, userMonthId);
        if (nodeMonthFind == null)
        {
            nodeMonth = NodeUtils.CreateDefaultNode(applicationId,
                userMonthId,
                userYearId,
                userMonthCode,
                userMonthName,
                actor.UserId);
            SetValueNodeEntity(nodeMonth, model);
            // A newly created month folder returns what SaveAsync returns; an existing one returns
            // the found model below.
            return await SaveAsync(applicationId, nodeMonth, actor);
        }

        nodeMonth = nodeMonthFind.AutoMap<NodeFullResponseModel, NodeEntity>();

        return nodeMonthFind;
    }

    /// <summary>
    /// Copies labels, image URL and description from the request onto each created level and forces
    /// Type to "folder"; levels that already exist are not updated.
    /// </summary>
    private void SetValueNodeEntity(NodeEntity node, NodeCreateIfNotExistRequestModel model)
    {
        node.LabelsObjs = model.LabelsObjs;
        node.ImageUrl = model.ImageUrl;
        node.Description = model.Description;
        node.Type = "folder";
    }
}
